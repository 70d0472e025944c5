/*
 * Moves a performance experiment through its lifecycle. The method names follow the
 * ExperimentStatus order: draft, baseline captured, changes applied, follow-up captured,
 * evaluated, with rollback as a separate step. Each step takes the current experiment and returns
 * a PerformanceExperiment, so callers should carry the returned value into the next call.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IExperimentCenter
{
    /// <summary>
    /// Only name, hypothesis and scenario are required; the other parameters default to null.
    /// </summary>
    PerformanceExperiment CreateDraft(
        string name,
        string hypothesis,
        PerformanceScenarioKind scenario,
        IReadOnlyList<ExperimentChange>? changes = null,
        IReadOnlyList<ComparisonDimension>? allowedContextDifferences = null,
        Guid? relatedActionOperationId = null,
        IReadOnlyList<string>? notes = null);

    PerformanceExperiment RecordBaseline(
        PerformanceExperiment experiment,
        PerformancePassport baseline);

    PerformanceExperiment MarkChangesApplied(
        PerformanceExperiment experiment);

    PerformanceExperiment RecordFollowUp(
        PerformanceExperiment experiment,
        PerformancePassport followUp);

    /// <summary>
    /// Both passports are passed in explicitly along with the experiment.
    /// </summary>
    PerformanceExperiment Evaluate(
        PerformanceExperiment experiment,
        PerformancePassport baseline,
        PerformancePassport followUp);

    PerformanceExperiment MarkRolledBack(
        PerformanceExperiment experiment,
        string? note = null);
}
