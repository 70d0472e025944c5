/*
 * Describes the MSI and priority state of each device, plus a result whose two counts are
 * recomputed over Devices on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnetec.Core.Models;

public sealed record MsiDeviceItem
{
    public string DeviceName { get; init; } = "";
    public string DeviceCategory { get; init; } = "";
    public string PciKeyPath { get; init; } = "";
    public bool IsMsiSupported { get; init; }
    public string Priority { get; init; } = "Undefined";

    /// <summary>
    /// Priority must equal "High" exactly (case-sensitive), so the default "Undefined" never
    /// counts.
    /// </summary>
    public bool IsOptimized => IsMsiSupported && Priority == "High";
}

public sealed record MsiAuditResult
{
    public IReadOnlyList<MsiDeviceItem> Devices { get; init; } = Array.Empty<MsiDeviceItem>();
    
    public int OptimizedCount => Devices.Count(d => d.IsOptimized);
    /// <summary>
    /// Counts devices without MSI support too; both counts always sum to Devices.Count.
    /// </summary>
    public int CanOptimizeCount => Devices.Count(d => !d.IsOptimized);
    
    public string Summary { get; init; } = "";
}
