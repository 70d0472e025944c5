/*
 * Immutable record holding an update check result: versions, release notes, and download links and
 * sizes for a delta patch and a full installer.
 */
namespace Valnetec.Core.Models;

public sealed record AppUpdateInfo
{
    public bool IsUpdateAvailable { get; init; }

    /// <summary>
    /// Both versions default to the same value, consistent with IsUpdateAvailable defaulting to
    /// false.
    /// </summary>
    public string CurrentVersion { get; init; } = "2.4.0";

    public string LatestVersion { get; init; } = "2.4.0";

    public string ReleaseTitle { get; init; } = string.Empty;

    public string Changelog { get; init; } = string.Empty;

    public string DownloadUrl { get; init; } = string.Empty;

    public long PackageSizeBytes { get; init; }

    public DateTimeOffset? ReleaseDateUtc { get; init; }

    public bool IsMandatory { get; init; }

    public string StatusMessage { get; init; } = "У вас установлена актуальная версия VALNETEC.";

    /// <summary>
    /// A default instance is marked as a delta patch.
    /// </summary>
    public bool IsDeltaPatch { get; init; } = true;

    public string FullInstallerUrl { get; init; } = string.Empty;

    public long FullInstallerSizeBytes { get; init; }
}
