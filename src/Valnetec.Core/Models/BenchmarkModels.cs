namespace Valnetec.Core.Models;

/// <summary>
/// Identifies a weak spot slowing down the system. The positional part (BenchmarkReport.cs)
/// holds Title and Impact.
/// </summary>
public sealed partial record BenchmarkWeakSpot
{
    public string Component { get; init; } = "";
    /// <summary>
    /// Free-form text that defaults to "Warning" here but to "Info" for resource hogs.
    /// </summary>
    public string Severity { get; init; } = "Warning";
    public string Description { get; init; } = "";
}

/// <summary>
/// Identifies a resource hogging process running in the background. The positional part
/// (BenchmarkReport.cs) holds Name.
/// </summary>
public sealed partial record BenchmarkResourceHog
{
    public int ProcessCount { get; init; } = 1;
    public double MemoryMb { get; init; }
    public string Description { get; init; } = "";
    public string Severity { get; init; } = "Info";
}

/// <summary>
/// A structured tuning recommendation the user can select. A mutable class cannot share the name
/// of the positional record BenchmarkRecommendedAction, so it has its own.
/// </summary>
public sealed class BenchmarkRecommendedActionOption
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
