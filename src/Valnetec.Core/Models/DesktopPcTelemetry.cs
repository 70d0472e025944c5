/*
 * Snapshot of one PC's state. Construction fills in the local machine name, the OS version string
 * and the current UTC time. Every optional metric is nullable and stays null until it is assigned,
 * while the boolean flags and the suspended-service count start at false and zero.
 */
using System.Text.Json;

namespace Valnetec.Core.Models;

public sealed class DesktopPcTelemetry
{
    public string MachineName { get; set; } = Environment.MachineName;
    public string OsVersion { get; set; } = Environment.OSVersion.VersionString;
    /// <summary>
    /// Holds 15.6 milliseconds until a measured value is assigned.
    /// </summary>
    public double TimerResolutionMs { get; set; } = 15.6;
    public bool IsOnline { get; set; } = true;
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;

    public long? TelegramUserId { get; set; }
    public string? Email { get; set; }
    public double? CpuUsagePercent { get; set; }
    public double? CpuTempCelsius { get; set; }
    public double? GpuUsagePercent { get; set; }
    public double? GpuTempCelsius { get; set; }
    public string? GpuName { get; set; }
    public double? RamUsagePercent { get; set; }
    public long? StandbyMemoryBytes { get; set; }
    public bool GameBoostActive { get; set; }
    public string? BoostedGame { get; set; }
    public int SuspendedServicesCount { get; set; }
    public bool IsNetworkZeroPing { get; set; }
    public string? StatusMessage { get; set; }
    public string? DeviceId { get; set; }
}
