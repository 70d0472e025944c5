namespace Valnetec.Core.Models;

/// <summary>
/// Informational metrics have no better direction, so no improvement or regression follows from
/// them.
/// </summary>
public enum PerformanceMetricDirection
{
    Informational,
    HigherIsBetter,
    LowerIsBetter
}

/// <summary>
/// Custom is the zero value; names carrying a unit suffix hold values in that unit.
/// </summary>
public enum PerformanceMetricKind
{
    Custom,
    AverageFps,
    OnePercentLowFps,
    P99FrameTimeMilliseconds,
    MedianFrameTimeMilliseconds,
    CpuUsagePercent,
    GpuUsagePercent,
    MemoryUsagePercent,
    AvailableMemoryBytes,
    DiskFreePercent,
    DiskLatencyMilliseconds,
    CpuTemperatureCelsius,
    GpuTemperatureCelsius,
    CpuClockMhz,
    GpuClockMhz,
    NetworkMedianPingMilliseconds,
    NetworkJitterMilliseconds,
    NetworkPacketLossPercent,
    StartupDurationSeconds,
    ApplicationStartDurationSeconds,
    CrashCount,
    HardwareErrorCount
}
