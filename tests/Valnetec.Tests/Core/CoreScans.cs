/*
 * Builds one fixed, completed ScanReport of a desktop PC that the core tests pass to passport
 * building, evidence rules and experiments. A test can change the CPU usage, the memory totals,
 * the collector list and the CPU name, and everything else stays the same. Because the timestamps,
 * hardware and drivers are constant, two reports built with the same arguments describe the same
 * machine. A different cpuName is enough for the experiment tests to build a follow-up taken on
 * another machine.
 */
using Valnetec.Core.Models;

namespace Valnetec.Tests.Core;

/// <summary>
/// A completed scan of one desktop PC as the Windows collectors fill it in; tests vary the CPU and
/// memory readings and the collector list.
/// </summary>
internal static class CoreScans
{
    /// <summary>
    /// The L suffix makes the whole product a long, 1073741824 bytes, so sizes such as 2000 * Gb
    /// (about 2.1e12) stay in range.
    /// </summary>
    public const long Gb = 1024L * 1024 * 1024;

    /// <summary>
    /// Default collector list: five collectors are Available, gpu-load is Unavailable with a
    /// reason, and network-config is Partial. This is one shared static array, so a test that
    /// changed its elements would affect every other test that uses the default.
    /// </summary>
    public static readonly CollectorStatus[] Collectors =
    [
        new("cpu", "CPU", CollectorAvailability.Available, ""),
        new("ram", "Память", CollectorAvailability.Available, ""),
        new("disk-space", "Место на дисках", CollectorAvailability.Available, ""),
        new("drivers", "Драйверы и устройства", CollectorAvailability.Available, ""),
        new("sensors", "Датчики", CollectorAvailability.Available, ""),
        new("gpu-load", "Загрузка GPU", CollectorAvailability.Unavailable, "Счётчики WDDM недоступны"),
        new("network-config", "Сеть", CollectorAvailability.Partial, "")
    ];

    /// <summary>
    /// The defaults are 40% CPU, 32 GiB total and 14 GiB available memory, and a scan that runs
    /// nine seconds from 18:00:00 to 18:00:09. A null collectors argument falls back to Collectors.
    /// The memory arguments are cast to ulong for the snapshot. C: is the system disk even though
    /// it is listed second.
    /// </summary>
    public static ScanReport Desktop(double cpu = 40, long totalMemory = 32 * Gb, long availableMemory = 14 * Gb,
        IReadOnlyList<CollectorStatus>? collectors = null, string cpuName = "AMD Ryzen 7 5800X") => new()
    {
        StartedAt = new DateTimeOffset(2025, 3, 14, 18, 0, 0, TimeSpan.Zero),
        CompletedAt = new DateTimeOffset(2025, 3, 14, 18, 0, 9, TimeSpan.Zero),
        Snapshot = new SystemSnapshot
        {
            OperatingSystem = "Windows 11 Pro",
            OsArchitecture = "X64",
            WindowsBuild = 22631,
            CpuName = cpuName,
            CpuCoreCount = 8,
            LogicalProcessorCount = 16,
            CpuUsagePercent = cpu,
            CpuSampleDurationSeconds = 1,
            TotalMemoryBytes = (ulong)totalMemory,
            AvailableMemoryBytes = (ulong)availableMemory,
            TemperatureCelsius = 61,
            Gpus = [new GpuInfo { Name = "NVIDIA GeForce RTX 3070", DriverVersion = "32.0.15.6094", UsagePercent = 12, TemperatureCelsius = 48, Source = "Win32_VideoController" }],
            Disks =
            [
                new DiskInfo { Name = @"D:\", FileSystem = "NTFS", DriveType = "Fixed", TotalBytes = 2000 * Gb, FreeBytes = 1200 * Gb },
                new DiskInfo { Name = @"C:\", FileSystem = "NTFS", DriveType = "Fixed", TotalBytes = 1000 * Gb, FreeBytes = 400 * Gb, IsSystem = true }
            ],
            Capabilities = collectors ?? Collectors
        },
        Drivers =
        [
            new DriverEntry { DeviceId = @"PCI\VEN_10DE&DEV_2484", InfName = "oem12.inf", DriverVersion = "32.0.15.6094", ProviderName = "NVIDIA" },
            new DriverEntry { DeviceId = @"PCI\VEN_8086&DEV_15F3", InfName = "oem4.inf", DriverVersion = "1.1.3.28", ProviderName = "Intel" }
        ],
        Limitations = ["Замер выполнен без игровой нагрузки."]
    };
}
