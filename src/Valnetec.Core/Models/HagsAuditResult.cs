using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

/// <summary>
/// Stores active state diagnostics of Windows Hardware-Accelerated GPU Scheduling (HAGS).
/// </summary>
public sealed record HagsAuditResult
{
    [JsonPropertyName("hw_sch_mode")]
    public int HwSchMode { get; init; }

    /// <summary>
    /// Only mode 2 counts as enabled; the default 0 and every other value read as off.
    /// </summary>
    [JsonPropertyName("is_hags_enabled")]
    public bool IsHagsEnabled => HwSchMode == 2;

    [JsonPropertyName("is_supported")]
    public bool IsSupported { get; init; } = true;

    [JsonPropertyName("status_text")]
    public string StatusText { get; init; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";
}
