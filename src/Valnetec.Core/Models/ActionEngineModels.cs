/*
 * Plain data types for an action-engine report: a report holds run details plus a list of findings
 * and a list of unresolved strings, and each finding may point to an action through its ActionId.
 */
using System.Collections.Generic;

namespace Valnetec.Core.Models;

public sealed class FqFinding
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Severity { get; init; } = "info";
    public string Recommendation { get; init; } = "";
    public string Verification { get; init; } = "";
    /// <summary>
    /// Nullable, unlike the other string fields, which default to empty.
    /// </summary>
    public string? ActionId { get; init; }
}

public sealed class FqActionReport
{
    public string Schema { get; init; } = "valnetec.action-engine.report.v1";
    public string RunId { get; init; } = "";
    /// <summary>
    /// Stored as text rather than a DateTime.
    /// </summary>
    public string GeneratedUtc { get; init; } = "";
    public string Statement { get; init; } = "";
    public string Machine { get; init; } = "";
    public List<FqFinding> Findings { get; init; } = new();
    public List<string> Unresolved { get; init; } = new();
}
