using System;

namespace Valnetec.Core.Models;

/// <summary>
/// Represents the configurable thermal/system limits of the safety watchdog.
/// </summary>
public sealed class SafetyWatchdogConfig
{
    /// <summary>Emergency abort threshold for CPU temperature (Celsius). Default is 92.0 °C.</summary>
    public double MaxCpuTempCelsius { get; set; } = 92.0;

    /// <summary>Emergency abort threshold for GPU temperature (Celsius). Default is 86.0 °C.</summary>
    public double MaxGpuTempCelsius { get; set; } = 86.0;

    /// <summary>Emergency abort threshold for minimum free system RAM (MB). Default is 300 MB.</summary>
    public double MinFreeRamMb { get; set; } = 300.0;

    /// <summary>Whether to abort test execution immediately on detecting new hardware WHEA errors.</summary>
    public bool AbortOnNewWhea { get; set; } = true;

    /// <summary>Sampling interval in milliseconds for checking thermal/system telemetry (Default 300ms).</summary>
    public int SamplingIntervalMs { get; set; } = 300;
}

/// <summary>
/// Represents a single thermal and system health reading captured by the watchdog.
/// </summary>
public sealed class SafetyWatchdogReading
{
    /// <summary>UTC timestamp of the reading.</summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Current CPU temperature in Celsius. Null if hardware sensors are unavailable/restricted.</summary>
    public double? CpuTemp { get; init; }

    /// <summary>Current GPU temperature in Celsius. Null if hardware sensors are unavailable/restricted.</summary>
    public double? GpuTemp { get; init; }

    /// <summary>Current free physical RAM in MB.</summary>
    public double FreeRamMb { get; init; }

    /// <summary>Total number of WHEA hardware errors logged in the Windows System Event Log.</summary>
    public int WheaCount { get; init; }

    /// <summary>Whether hardware sensor readings (CPU/GPU temperatures) are actually available on this system.</summary>
    public bool IsSensorsAvailable { get; init; } = true;

    /// <summary>Whether an emergency trip condition was detected.</summary>
    public bool IsEmergencyTrip { get; init; }

    /// <summary>If a trip occurred, describes the trip reason.</summary>
    public string? TripReason { get; init; }
}
