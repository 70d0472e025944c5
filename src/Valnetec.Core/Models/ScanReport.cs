/*
 * Immutable result of one scan. It bundles the system snapshot, findings, startup items, drivers
 * and stated limitations.
 */
namespace Valnetec.Core.Models;

public sealed record ScanReport
{
    /// <summary>
    /// A new report gets a fresh Id, while a with-expression copy keeps the original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset CompletedAt { get; init; }
    public string RuleSetVersion { get; init; } = "prototype-1";
    public SystemSnapshot Snapshot { get; init; } = new();
    /// <summary>
    /// The lists start empty rather than null, so a report built without them can still be
    /// enumerated.
    /// </summary>
    public IReadOnlyList<Finding> Findings { get; init; } = [];
    public IReadOnlyList<StartupEntry> StartupEntries { get; init; } = [];
    public IReadOnlyList<DriverEntry> Drivers { get; init; } = [];
    public IReadOnlyList<string> Limitations { get; init; } = [];
}
