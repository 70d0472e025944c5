/*
 * Holds immutable, value-compared records for one audit finding and one platform reachability
 * result; most strings default to empty text rather than null.
 */
namespace Valnetec.Core.Models;

public sealed record NetworkAuditFinding
{
    public AuditFindingSeverity Severity { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Recommendation { get; init; } = "";
    public NetworkOptimizationType? SuggestedAction { get; init; }
}

public sealed record GamePlatformReachability
{
    public string PlatformName { get; init; } = "";
    public string TargetEndpoint { get; init; } = "";
    public bool IsReachable { get; init; }
    /// <summary>
    /// Nullable, so a result can carry no latency value whatever IsReachable holds.
    /// </summary>
    public double? LatencyMs { get; init; }
    public string Protocol { get; init; } = "ICMP/TCP";
    public string StatusText { get; init; } = "Доступен";
}
