/*
 * Immutable records hold the result of comparing two performance passports: a policy naming the
 * dimensions allowed to differ, per-dimension condition rows with before and after text and a
 * state, and metric rows with nullable values, deltas and a verdict. PerformanceComparison joins
 * them under the two passport ids.
 */
namespace Valnetec.Core.Models;

public sealed record PerformanceComparisonPolicy
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a policy built without this property can
    /// still be enumerated.
    /// </summary>
    public IReadOnlyList<ComparisonDimension> AllowedDifferences { get; init; } = Array.Empty<ComparisonDimension>();
}

public sealed record PerformanceComparisonCondition
{
    public ComparisonDimension Dimension { get; init; }
    public bool IsRequired { get; init; }
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public ComparisonConditionState State { get; init; }
    public string Detail { get; init; } = "";
}

/// <summary>
/// Result of comparing two passports: the context conditions, one row per metric id and the
/// limitations that keep numbers from being read as an effect.
/// </summary>
public sealed record PerformanceComparison
{
    public Guid BeforePassportId { get; init; }
    public Guid AfterPassportId { get; init; }
    public PerformanceComparisonDisposition Disposition { get; init; }
    public IReadOnlyList<PerformanceComparisonCondition> Conditions { get; init; } = Array.Empty<PerformanceComparisonCondition>();
    public IReadOnlyList<PerformanceMetricComparison> Metrics { get; init; } = Array.Empty<PerformanceMetricComparison>();
    public IReadOnlyList<string> Limitations { get; init; } = Array.Empty<string>();
    public string Summary { get; init; } = "";
}

public sealed record PerformanceMetricComparison
{
    public string MetricId { get; init; } = "";
    public string Name { get; init; } = "";
    public PerformanceMetricKind Kind { get; init; }
    public PerformanceMetricDirection Direction { get; init; }
    public string Unit { get; init; } = "";
    /// <summary>
    /// Before, After and both deltas are nullable, so a row can hold a metric whose value is absent
    /// on either side.
    /// </summary>
    public double? Before { get; init; }
    public double? After { get; init; }
    public double? AbsoluteDelta { get; init; }
    public double? PercentDelta { get; init; }
    /// <summary>
    /// Unlike the deltas, this threshold is not nullable and reads 0 when left unset.
    /// </summary>
    public double MeaningfulChangePercent { get; init; }
    public MetricComparisonVerdict Verdict { get; init; }
    public IReadOnlyList<PassportEvidence> Evidence { get; init; } = Array.Empty<PassportEvidence>();
    public string Detail { get; init; } = "";
}
