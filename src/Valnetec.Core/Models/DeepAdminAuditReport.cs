/*
 * Gathers the seven per-area audit results into one JSON-serializable report, along with a score,
 * a badge colour derived from that score, a verdict and recommended actions. Each sub-result
 * starts as a fresh default instance.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

/// <summary>
/// Primary payload combining outcomes from advanced admin telemetry auditors.
/// </summary>
public sealed record DeepAdminAuditReport
{
    /// <summary>
    /// Defaults to the local time, with its offset, taken when the record is built, unless an
    /// initializer sets it.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;

    [JsonPropertyName("msi_mode")]
    public MsiAuditResult Msi { get; init; } = new();

    [JsonPropertyName("vbs_hvci")]
    public VbsHvciAuditResult Vbs { get; init; } = new();

    [JsonPropertyName("hardware_diagnostics")]
    public HardwareHealthAuditResult HardwareHealth { get; init; } = new();

    [JsonPropertyName("bcd_timer")]
    public BcdTimerAuditResult Bcd { get; init; } = new();

    [JsonPropertyName("mmcss_profile")]
    public MmcssAuditResult Mmcss { get; init; } = new();

    [JsonPropertyName("ssd_services")]
    public SsdServiceAuditResult SsdServices { get; init; } = new();

    [JsonPropertyName("hags")]
    public HagsAuditResult Hags { get; init; } = new();

    /// <summary>
    /// The starting value of 70 falls in the amber band of OverallBadgeColor until a caller sets
    /// another score.
    /// </summary>
    [JsonPropertyName("optimization_score")]
    public int OptimizationScore { get; init; } = 70;

    /// <summary>
    /// Computed on each read yet still written to JSON; for example, 85 gives green, 84 or 60 give
    /// amber and 59 gives red.
    /// </summary>
    [JsonPropertyName("overall_badge_color")]
    public string OverallBadgeColor => OptimizationScore switch
    {
        >= 85 => "#2B8A3E", // Green
        >= 60 => "#E67700", // Amber
        _ => "#C92A2A"      // Red
    };

    [JsonPropertyName("overall_verdict")]
    public string OverallVerdict { get; init; } = "";

    [JsonPropertyName("recommended_actions")]
    public IReadOnlyList<string> RecommendedActions { get; init; } = [];
}
