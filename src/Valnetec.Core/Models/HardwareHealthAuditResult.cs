using System;
using System.Collections.Generic;

namespace Valnetec.Core.Models;

// Represents a single simplified hardware error log item
public sealed record HardwareErrorLogItem
{
    public DateTime TimeCreated { get; init; }
    public string ProviderName { get; init; } = string.Empty;
    public int EventId { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

// Represents the consolidated result of hardware health audit
public sealed record HardwareHealthAuditResult
{
    public int WheaErrorCount { get; init; }
    public int GpuTdrCount { get; init; }
    public int DiskErrorCount { get; init; }
    /// <summary>
    /// Kernel power events are counted but affect neither the healthy check nor the badge colour.
    /// </summary>
    public int KernelPowerCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unset value is never null.
    /// </summary>
    public IReadOnlyList<HardwareErrorLogItem> RecentErrors { get; init; } = Array.Empty<HardwareErrorLogItem>();

    // Flawless Status Check: Only mark hardware as flawless if all 3 critical health sources are clean
    public bool IsHardwareHealthy => WheaErrorCount == 0 && GpuTdrCount == 0 && DiskErrorCount == 0;

    // Visual state badge color
    public string StatusBadgeColor {
        get {
            if (IsHardwareHealthy) return "#2B8A3E"; // Emerald Green
            // Any WHEA error or three or more GPU TDRs gives red; one or two TDRs or disk errors
            // alone give amber.
            if (WheaErrorCount > 0 || GpuTdrCount > 2) return "#C92A2A"; // Danger Red
            return "#E67700"; // Warning Amber
        }
    }

    public string StatusText { get; init; } = "";
    public string Verdict { get; init; } = "";
}
