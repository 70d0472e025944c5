/*
 * Verdicts for single metrics, and the states of context conditions, in a performance comparison.
 */
namespace Valnetec.Core.Models;

public enum MetricComparisonVerdict
{
    Improved,
    Regressed,
    WithinNoise,
    Inconclusive
}

public enum ComparisonConditionState
{
    Met,
    Missing,
    Mismatch,
    AllowedDifference,
    NotRequired
}
