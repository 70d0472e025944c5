/*
 * Saves and loads performance passports and experiments by id, and lists recent summaries of each.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IPerformanceStore
{
    Task SavePerformancePassportAsync(
        PerformancePassport passport,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, because the id may not be stored.
    /// </summary>
    Task<PerformancePassport?> GetPerformancePassportAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// limit defaults to fifty.
    /// </summary>
    Task<IReadOnlyList<PerformancePassportSummary>> GetRecentPerformancePassportsAsync(
        int limit = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the whole experiment, so each lifecycle step has to be saved again for it to persist.
    /// </summary>
    Task SaveExperimentAsync(
        PerformanceExperiment experiment,
        CancellationToken cancellationToken = default);

    Task<PerformanceExperiment?> GetExperimentAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns summaries, not full experiments; load one with GetExperimentAsync.
    /// </summary>
    Task<IReadOnlyList<PerformanceExperimentSummary>> GetExperimentsAsync(
        int limit = 50,
        CancellationToken cancellationToken = default);
}
