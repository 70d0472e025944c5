/*
 * Describes one performance measurement: which kind it is, which direction counts as better, and
 * the record that holds its value, unit, source and noise band.
 */
namespace Valnetec.Core.Models;

/// <summary>
/// Informational is the zero value, so a metric created without a Direction falls back to it.
/// </summary>
public enum PerformanceMetricDirection
{
    Informational,
    HigherIsBetter,
    LowerIsBetter
}

/// <summary>
/// Custom is the zero value. Member names end in their unit, such as Milliseconds, Percent, Bytes,
/// Mhz or Count, and that suffix should agree with Unit.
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
    HardwareErrorCount,
    Capacity,
    Efficiency,
    DurationMilliseconds,
    AverageStepDurationMilliseconds,
    PeakPrivateBytes,
    PeakWorkingSetBytes,
    GpuMaximumUtilizationPercent,
    GpuMaximumMemoryUtilizationPercent,
    GpuMaximumPowerMilliwatts,
    OcrProcessedCount,
    OcrSkippedBySelectorCount
}

/// <summary>
/// One measured value of a passport. A null Value means not measured; MinimumMeaningfulChangePercent
/// is the noise band a comparison must exceed before calling a change real.
/// </summary>
public sealed record PerformanceMetric
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public PerformanceMetricKind Kind { get; init; }
    /// <summary>
    /// Leave this null for a metric that was not measured rather than setting it to zero, because
    /// zero is a real reading, as with a CrashCount of 0.
    /// </summary>
    public double? Value { get; init; }
    public string Unit { get; init; } = "";
    public PerformanceMetricDirection Direction { get; init; }
    public CollectorAvailability Availability { get; init; }
    public string Source { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// This is a percent change. At 2, a move from 100 to 101.5 is a 1.5 percent change, so it
    /// stays inside the noise band.
    /// </summary>
    public double MinimumMeaningfulChangePercent { get; init; }
}
