namespace Valnetec.Core.Models;

/// <summary>
/// Внешний артефакт аварийного сбора для одного snapshot.
/// </summary>
public sealed record CrashDumpArtifact
{
    public string Id { get; init; } = "";

    public CrashDumpArtifactKind Kind { get; init; }

    public string Path { get; init; } = "";

    /// <summary>
    /// LastWriteAt and SizeBytes are nullable, so a missing value stays distinct from a zero-byte
    /// file or a default timestamp.
    /// </summary>
    public DateTimeOffset? LastWriteAt { get; init; }

    public long? SizeBytes { get; init; }

    public CollectorAvailability Availability { get; init; }

    /// <summary>Короткое имя источника для отображения пользователю.</summary>
    public string Source { get; init; } = "";

    public string Detail { get; init; } = "";
}
