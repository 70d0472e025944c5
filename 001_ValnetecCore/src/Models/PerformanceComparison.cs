namespace Valnetec.Core.Models;

public sealed record PerformanceComparisonPolicy
{
    /// <summary>
    /// Empty by default, so no dimension may differ unless listed.
    /// </summary>
    public IReadOnlyList<ComparisonDimension> AllowedDifferences { get; init; } = Array.Empty<ComparisonDimension>();
}

public sealed record PerformanceComparisonCondition
{
    public ComparisonDimension Dimension { get; init; }
    public bool IsRequired { get; init; }
    /// <summary>
    /// Before and After default to empty, never null.
    /// </summary>
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public ComparisonConditionState State { get; init; }
    public string Detail { get; init; } = "";
}
