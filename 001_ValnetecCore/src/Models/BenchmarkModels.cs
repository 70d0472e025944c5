namespace Valnetec.Core.Models;

/// <summary>
/// Identifies a weak spot slowing down the system.
/// </summary>
public sealed record BenchmarkWeakSpot
{
    public string Component { get; init; } = "";
    /// <summary>
    /// Free-form text that defaults to "Warning" here but to "Info" for resource hogs.
    /// </summary>
    public string Severity { get; init; } = "Warning";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Impact { get; init; } = "";
}

/// <summary>
/// Identifies a resource hogging process running in the background.
/// </summary>
public sealed record BenchmarkResourceHog
{
    public string Name { get; init; } = "";
    public int ProcessCount { get; init; } = 1;
    public double MemoryMb { get; init; }
    public string Description { get; init; } = "";
    public string Severity { get; init; } = "Info";
}

/// <summary>
/// A structured tuning recommendation.
/// </summary>
public sealed class BenchmarkRecommendedAction
{
    /// <summary>
    /// Unlike the records above, this is a mutable class, so selection changes in place and
    /// equality is by reference.
    /// </summary>
    public string Id { get; set; } = "";
    public string Category { get; set; } = "System";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string ImpactText { get; set; } = "";
    /// <summary>
    /// Every action starts auto-applicable and selected unless its producer clears these flags.
    /// </summary>
    public bool AutoApplicable { get; set; } = true;
    public bool IsSelected { get; set; } = true;
}
