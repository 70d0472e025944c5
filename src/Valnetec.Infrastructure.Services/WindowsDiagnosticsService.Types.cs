using System.Runtime.InteropServices;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed partial class WindowsDiagnosticsService : IDiagnosticsService
{
    private sealed partial record StorageCollection;

    private sealed record StartupSourceCollection(IReadOnlyList<StartupEntry> Entries, CollectorStatus Status);
    /// <summary>
    /// Status is the combined result; Statuses keeps one entry per startup source.
    /// </summary>
    private sealed record StartupCollection(IReadOnlyList<StartupEntry> Entries, CollectorStatus Status, IReadOnlyList<CollectorStatus> Statuses);
    private sealed record DriverCollection(IReadOnlyList<DriverEntry> Entries, CollectorStatus Status);
    private sealed record HardwareDriverObservation(string DeviceName, string? DriverVersion, DateTimeOffset? DriverDate);
    /// <summary>
    /// Detail is null when display driver rows were read; otherwise it says why there are none.
    /// </summary>
    private sealed record DisplayDriverCollection(IReadOnlyList<HardwareDriverObservation> Drivers, string? Detail);
    /// <summary>
    /// UsagePercent is null and DurationSeconds 0 when no sample was taken.
    /// </summary>
    private sealed record CpuSample(double? UsagePercent, double DurationSeconds, CollectorStatus Status);
    private sealed record MemorySample(ulong TotalBytes, ulong AvailableBytes, ulong? CommitLimitBytes, ulong? CommitAvailableBytes, CollectorStatus Status);
    private sealed record NetworkCollection(IReadOnlyList<NetworkAdapterInfo> Adapters, CollectorStatus Status);
    /// <summary>
    /// Gpus are the measured adapters for MergeGpus; StorageTemperatures holds at most one
    /// temperature reading per drive, for EnrichStorageDevices.
    /// </summary>
    private sealed record SensorCollection(IReadOnlyList<SensorReading> Readings, double? CpuTemperatureCelsius, IReadOnlyList<GpuInfo> Gpus, IReadOnlyList<SensorReading> StorageTemperatures, CollectorStatus Status);

    /// <summary>
    /// Sequential layout keeps Low before High, as the native two-field struct expects. Value casts
    /// High to ulong before shifting, so High=1, Low=2 gives 4294967298.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileTime { public uint Low; public uint High; public readonly ulong Value => unchecked((ulong)High << 32 | Low); }

    /// <summary>
    /// Kernel time includes idle time; all three are totals since boot over all processors.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out NativeFileTime idleTime, out NativeFileTime kernelTime, out NativeFileTime userTime);

    /// <summary>
    /// MEMORYSTATUSEX; Length must be set to the struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref NativeMemoryStatus buffer);
}
