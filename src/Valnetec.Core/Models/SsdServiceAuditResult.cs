/*
 * Records the system drive type and two service states, and derives from them whether the drive
 * setup counts as optimized.
 */
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

/// <summary>
/// Stores diagnostic states of non-essential disk indexing and performance prefetching services.
/// </summary>
public sealed record SsdServiceAuditResult
{
    /// <summary>
    /// Defaults to true, so an unset report is judged on SysMain state alone.
    /// </summary>
    [JsonPropertyName("is_system_ssd")]
    public bool IsSystemDriveSsd { get; init; } = true;

    [JsonPropertyName("drive_type")]
    public string DriveTypeDescription { get; init; } = "NVMe / SSD";

    [JsonPropertyName("sysmain_status")]
    public string SysMainStatus { get; init; } = "Unknown";

    [JsonPropertyName("wsearch_status")]
    public string WSearchStatus { get; init; } = "Unknown";

    /// <summary>
    /// Case-sensitive match: only "Disabled" or "Stopped" count, so the default "Unknown" reads as
    /// not disabled.
    /// </summary>
    [JsonPropertyName("sysmain_disabled")]
    public bool IsSysMainDisabled => SysMainStatus == "Disabled" || SysMainStatus == "Stopped";

    /// <summary>
    /// A non-SSD drive always counts as optimized; WSearchStatus plays no part.
    /// </summary>
    [JsonPropertyName("is_optimized")]
    public bool IsOptimized => !IsSystemDriveSsd || IsSysMainDisabled;

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    [JsonPropertyName("recommendation")]
    public string Recommendation { get; init; } = "";
}
