/*
 * Immutable snapshot of crash dump artifacts, WerLocalDumpSetting entries and collector statuses
 * with notes; lists default to empty and GeneratedAt to the UTC creation time.
 */
namespace Valnetec.Core.Models;

public sealed record CrashEvidenceInventory
{
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<CrashDumpArtifact> Artifacts { get; init; } = [];

    public IReadOnlyList<WerLocalDumpSetting> LocalDumpSettings { get; init; } = [];

    public IReadOnlyList<CollectorStatus> Collectors { get; init; } = [];

    public IReadOnlyList<string> Notes { get; init; } = [];
}
