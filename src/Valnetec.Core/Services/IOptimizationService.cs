/*
 * Builds an optimization plan, optionally from a scan report. It then runs the selected actions of
 * a plan referenced by id, and keeps a history used to roll back operations and to recover
 * interrupted ones.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IOptimizationService
{
    Task<OptimizationPlan> BuildPlanAsync(
        ScanReport? report = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The plan is named by its Guid, and the actions to run by their string ids.
    /// </summary>
    Task<ActionOperationResult> ExecutePlanAsync(
        Guid planId,
        IReadOnlyCollection<string> selectedActionIds,
        IProgress<ActionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ActionHistoryEntry>> GetHistoryAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rollback is addressed by the operation id, not by the plan id.
    /// </summary>
    Task<ActionOperationResult> RollbackAsync(
        Guid operationId,
        IProgress<ActionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns history entries for the operations it handled.
    /// </summary>
    Task<IReadOnlyList<ActionHistoryEntry>> RecoverInterruptedAsync(
        CancellationToken cancellationToken = default);
}
