/*
 * Immutable records link a timestamped evidence event to a crash dump artifact, keeping the
 * absolute time gap and a detail text, then collect such pairs into a report with its maximum
 * allowed difference and notes; collections default to empty, not null.
 */
namespace Valnetec.Core.Models;

public sealed record CrashEvidenceEvent
{
    public string Id { get; init; } = "";

    public DateTimeOffset OccurredAt { get; init; }

    public string Source { get; init; } = "";

    public string Title { get; init; } = "";

    public string Detail { get; init; } = "";
}

public sealed record CrashEvidenceCorrelation
{
    public CrashEvidenceEvent Event { get; init; } = new();

    public CrashDumpArtifact Artifact { get; init; } = new();

    public TimeSpan AbsoluteTimeDifference { get; init; }

    public string Detail { get; init; } = "";
}

public sealed record CrashEvidenceCorrelationReport
{
    /// <summary>
    /// Defaults to the UTC time when the record is created, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;

    public TimeSpan MaximumDifference { get; init; }

    public IReadOnlyList<CrashEvidenceCorrelation> Correlations { get; init; } = [];

    public IReadOnlyList<string> Notes { get; init; } = [];
}
