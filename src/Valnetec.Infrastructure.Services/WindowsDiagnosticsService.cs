/*
 * Builds a read-only picture of a Windows machine: a point-in-time snapshot of CPU load, memory,
 * hardware and OS inventory, volumes and physical drives, network adapters and hardware sensors,
 * plus startup entries and drivers. Each collector catches its own expected failures and reports a
 * CollectorStatus with an availability level and a Russian detail text, so one failing source
 * leaves the rest of the result intact. GetSnapshotAsync runs the collectors one after another.
 * ScanAsync adds the startup and driver collections, appends their statuses to the snapshot's
 * capabilities, and hands everything to the rule engine. It then derives the limitations list from
 * every status that is not Available.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using Valnetec.Core.Rules;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Valnetec.Infrastructure.Services;

/// <summary>Read-only diagnostics through WMI, registry and service queries.</summary>
public sealed partial class WindowsDiagnosticsService : IDiagnosticsService
{
    /// <summary>
    /// Length of the CPU load window. The snapshot awaits it before any other collector starts, so
    /// every snapshot takes at least this long.
    /// </summary>
    private static readonly TimeSpan CpuSampleInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Used only by ScanAsync; GetSnapshotAsync and the inventory methods never evaluate rules.
    /// </summary>
    private readonly IRuleEngine _ruleEngine;

    /// <param name="ruleEngine">Turns a scan into findings; QuickRuleEngine when none is given.</param>
    public WindowsDiagnosticsService(IRuleEngine? ruleEngine = null) => _ruleEngine = ruleEngine ?? new QuickRuleEngine();

    /// <summary>
    /// The collectors run strictly in sequence, so their costs add up. Only the sensor pass is
    /// moved onto the thread pool, because CollectSensors is synchronous and may block while the
    /// hardware library opens. The returned Capabilities list keeps this order: CPU, memory,
    /// inventory statuses, storage statuses, network, sensors, GPU load.
    /// </summary>
    public async Task<SystemSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // Taken before the one-second CPU sample, so CapturedAt marks when collection began, not
        // when it finished.
        var capturedAt = DateTimeOffset.UtcNow;
        // The CPU is sampled first, so the WMI queries and the sensor library below do not load
        // the processor during the measured interval.
        var cpu = await SampleCpuAsync(cancellationToken).ConfigureAwait(false);
        var memory = ReadMemory();
        var inventory = await CollectHardwareInventoryAsync(cancellationToken).ConfigureAwait(false);
        var storage = await CollectStorageAsync(cancellationToken).ConfigureAwait(false);
        var network = CollectNetworkAdapters();
        // If the token is already cancelled, Task.Run cancels without running the delegate. Once
        // the delegate is running, CollectSensors checks the token again before each hardware
        // item.
        var sensors = await Task.Run(() => CollectSensors(cancellationToken), cancellationToken).ConfigureAwait(false);
        // Display adapters from the WMI inventory and GPUs seen by the sensor library are combined
        // here. The load status below counts only the merged entries that carry a usage value.
        var gpus = MergeGpus(inventory.Gpus, sensors.Gpus);
        // Worked case: two adapters, one with a usage value, gives Partial. An empty list gives
        // Unavailable, not Available, because the zero test is made before the equality test.
        var measuredGpus = gpus.Count(gpu => gpu.UsagePercent is not null);
        var gpuLoad = new CollectorStatus("gpu-load", "Загрузка GPU",
            measuredGpus == 0 ? CollectorAvailability.Unavailable : measuredGpus == gpus.Count ? CollectorAvailability.Available : CollectorAvailability.Partial,
            measuredGpus == 0 ? "Датчик загрузки GPU не прочитан; загрузка видеоадаптеров не определена." : measuredGpus == gpus.Count ? "LibreHardwareMonitor: загрузка ядра GPU в момент снимка." : "Загрузка прочитана не для всех видеоадаптеров.");
        // LogicalProcessorCount comes from the runtime rather than WMI, so it is filled even when
        // Win32_Processor fails. Uptime is the millisecond tick count since the system started.
        return new SystemSnapshot
        {
            CapturedAt = capturedAt,
            OperatingSystem = inventory.OperatingSystem,
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            WindowsBuild = inventory.WindowsBuild,
            CpuName = inventory.CpuName ?? "Не определено",
            LogicalProcessorCount = Environment.ProcessorCount,
            CpuCoreCount = inventory.CoreCount,
            CpuMaxClockMhz = inventory.MaxClockMhz,
            CpuUsagePercent = cpu.UsagePercent,
            CpuSampleDurationSeconds = cpu.DurationSeconds,
            TotalMemoryBytes = memory.TotalBytes,
            AvailableMemoryBytes = memory.AvailableBytes,
            CommitLimitBytes = memory.CommitLimitBytes,
            CommitAvailableBytes = memory.CommitAvailableBytes,
            TemperatureCelsius = sensors.CpuTemperatureCelsius,
            Sensors = sensors.Readings,
            Gpus = gpus,
            Disks = storage.Volumes,
            StorageDevices = EnrichStorageDevices(storage.Devices, sensors.StorageTemperatures),
            SmartStatusObservations = storage.SmartObservations,
            SafeCleanupCategories = storage.CleanupCategories,
            NetworkAdapters = network.Adapters,
            Capabilities = [cpu.Status, memory.Status, .. inventory.Capabilities, .. storage.Statuses, network.Status, sensors.Status, gpuLoad],
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            IsLimitedSupport = inventory.IsLimitedSupport
        };
    }

    /// <summary>
    /// Returns the merged entries together with every source status, with the combined "startup"
    /// status first.
    /// </summary>
    public async Task<StartupInventory> GetStartupInventoryAsync(CancellationToken cancellationToken = default)
    {
        var startup = await CollectStartupAsync(cancellationToken).ConfigureAwait(false);
        return new StartupInventory(startup.Entries, startup.Statuses);
    }

    /// <summary>
    /// Same collection as GetStartupInventoryAsync, but the source statuses are dropped.
    /// </summary>
    public async Task<IReadOnlyList<StartupEntry>> GetStartupEntriesAsync(CancellationToken cancellationToken = default) =>
        (await CollectStartupAsync(cancellationToken).ConfigureAwait(false)).Entries;

    /// <summary>
    /// The driver collector's status is dropped here; only ScanAsync passes it on to the
    /// capabilities.
    /// </summary>
    public async Task<IReadOnlyList<DriverEntry>> GetDriversAsync(CancellationToken cancellationToken = default) =>
        (await CollectDriversAsync(cancellationToken).ConfigureAwait(false)).Entries;

    /// <summary>
    /// Reports progress 0, 1, 2 and 3 before each stage and 4 of 4 at the end. Startup and drivers
    /// are collected afresh here, independently of the separate inventory methods. A cancelled
    /// token surfaces as an exception from whichever stage is running.
    /// </summary>
    public async Task<ScanReport> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Denominator for every progress report. The stages are snapshot, startup, drivers and
        // rules.
        const int stages = 4;
        var startedAt = DateTimeOffset.UtcNow;
        progress?.Report(new ScanProgress(0, stages, "Снимок системы: процессор, память, накопители, сеть и датчики…"));
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new ScanProgress(1, stages, "Автозагрузка…"));
        var startup = await CollectStartupAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new ScanProgress(2, stages, "Драйверы и устройства…"));
        var drivers = await CollectDriversAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new ScanProgress(3, stages, "Проверка правил…"));
        // The rules and the passport read the startup and driver statuses among the snapshot's
        // capabilities.
        snapshot = snapshot with { Capabilities = [.. snapshot.Capabilities, .. startup.Statuses, drivers.Status] };
        // The engine sees the extended capabilities, so startup and driver outages can shape
        // findings. The limitations below keep Partial, Limited and Unavailable statuses alike.
        // The trim drops a dangling separator: a status named "Датчики" with an empty Detail
        // becomes "Датчики" rather than "Датчики: ".
        var findings = _ruleEngine.Evaluate(snapshot, startup.Entries, drivers.Entries);
        // Same "Name: Detail" text as the passport builds from the capabilities, so its
        // de-duplication lists each limitation once.
        var limitations = snapshot.Capabilities
            .Where(status => status.Status != CollectorAvailability.Available)
            .Select(status => (status.Name + ": " + status.Detail).TrimEnd(':', ' '))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        progress?.Report(new ScanProgress(stages, stages, "Проверка завершена."));
        // CompletedAt is read after the rules have run, so StartedAt to CompletedAt spans the
        // whole scan, including the CPU sample.
        return new ScanReport
        {
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.UtcNow,
            Snapshot = snapshot,
            Findings = findings,
            StartupEntries = startup.Entries,
            Drivers = drivers.Entries,
            Limitations = limitations
        };
    }

    /// <summary>
    /// Measures load over all logical processors from two GetSystemTimes readings taken
    /// CpuSampleInterval apart. Worked numbers: kernel delta 8,000,000, user delta 2,000,000 and
    /// idle delta 6,000,000 give total 10,000,000, busy 4,000,000 and 40%. Cancellation during the
    /// delay throws instead of returning an unmeasured sample.
    /// </summary>
    private static async Task<CpuSample> SampleCpuAsync(CancellationToken ct)
    {
        const string name = "Загрузка CPU";
        // An unmeasured sample has a null percentage and a zero duration, so callers can tell it
        // from a real 0% reading.
        static CpuSample Unmeasured(string detail) => new(null, 0, new CollectorStatus("cpu", name, CollectorAvailability.Unavailable, detail));
        if (!GetSystemTimes(out var idleBefore, out var kernelBefore, out var userBefore))
            return Unmeasured($"GetSystemTimes вернул ошибку {Marshal.GetLastWin32Error()}; загрузка CPU не измерена.");
        var watch = Stopwatch.StartNew();
        await Task.Delay(CpuSampleInterval, ct).ConfigureAwait(false);
        if (!GetSystemTimes(out var idleAfter, out var kernelAfter, out var userAfter))
            return Unmeasured($"GetSystemTimes вернул ошибку {Marshal.GetLastWin32Error()}; загрузка CPU не измерена.");
        // The Stopwatch gives the true interval, which can exceed one second if the delay resumes
        // late. That value is what the status text and CpuSampleDurationSeconds report.
        var elapsed = watch.Elapsed.TotalSeconds;
        // Kernel time already contains idle time, so busy time is kernel + user - idle.
        var total = kernelAfter.Value - kernelBefore.Value + (userAfter.Value - userBefore.Value);
        var idle = idleAfter.Value - idleBefore.Value;
        // A zero total would divide by zero. Requiring idle not to exceed total keeps the result
        // between 0 and 100.
        if (total == 0 || idle > total)
            return Unmeasured("Счётчики GetSystemTimes не изменились за интервал; загрузка CPU не измерена.");
        return new CpuSample(100.0 * (total - idle) / total, elapsed, new CollectorStatus("cpu", name, CollectorAvailability.Available,
            $"GetSystemTimes: средняя загрузка всех логических процессоров за {elapsed.ToString("F2", CultureInfo.InvariantCulture)} с."));
    }

    private static MemorySample ReadMemory()
    {
        // GlobalMemoryStatusEx requires the length field to hold the structure size before the
        // call; the call fails without it.
        var status = new NativeMemoryStatus { Length = (uint)Marshal.SizeOf<NativeMemoryStatus>() };
        // On failure the physical sizes are reported as 0 and the commit values as null.
        if (!GlobalMemoryStatusEx(ref status))
            return new MemorySample(0, 0, null, null, new CollectorStatus("ram", "Оперативная память", CollectorAvailability.Unavailable, $"GlobalMemoryStatusEx вернул ошибку {Marshal.GetLastWin32Error()}; объём памяти не определён."));
        // The page-file fields of MEMORYSTATUSEX are the system commit limit and what is left of it.
        return new MemorySample(status.TotalPhys, status.AvailPhys, status.TotalPageFile, status.AvailPageFile,
            new CollectorStatus("ram", "Оперативная память", CollectorAvailability.Available, "GlobalMemoryStatusEx: физическая память и лимит выделения в момент снимка."));
    }

    /// <summary>
    /// Reads CPU model, cores and clock from WMI, the OS edition and build from the registry, and
    /// display adapters. It adds one status per source. A WMI failure for the processor leaves the
    /// CPU fields null, and the other sources still run.
    /// </summary>
    private static async Task<HardwareInventory> CollectHardwareInventoryAsync(CancellationToken ct)
    {
        var statuses = new List<CollectorStatus>();
        string? cpuName = null;
        int? coreCount = null;
        uint? maxClockMhz = null;
        try
        {
            var processors = await QueryWmiAsync("SELECT Name,NumberOfCores,MaxClockSpeed FROM Win32_Processor", ct).ConfigureAwait(false);
            // A multi-socket board has one row per package: the first name stands for all, cores
            // add up, and the count stays unknown if any row lacks it.
            cpuName = processors.Select(row => TextOrNull(row, "Name")).FirstOrDefault(value => value is not null);
            var cores = processors.Select(row => Int(row, "NumberOfCores")).ToArray();
            // Worked cases: rows with 8 and 8 cores give 16. Rows with 8 and null give null, as
            // does an empty result.
            coreCount = cores.Length > 0 && cores.All(value => value is > 0) ? cores.Sum() : null;
            // LINQ Max over nullable values ignores nulls and returns null for an empty or
            // all-null sequence. Rows of 3600 and null give 3600.
            maxClockMhz = processors.Select(row => UInt(row, "MaxClockSpeed")).Max();
            // The query can succeed and still yield Partial when no row carries a usable name.
            statuses.Add(new CollectorStatus("cpu-inventory", "Процессор", cpuName is null ? CollectorAvailability.Partial : CollectorAvailability.Available,
                cpuName is null ? "Win32_Processor не вернул модель процессора." : "Win32_Processor: модель, число ядер и максимальная частота."));
        }
        catch (Exception exception) when (IsCollectorFailure(exception))
        {
            statuses.Add(new CollectorStatus("cpu-inventory", "Процессор", CollectorAvailability.Unavailable, "Win32_Processor недоступен; модель и число ядер не определены."));
        }

        // Handles its own registry failures, so a status is always added here. A build of 0 from
        // it makes the machine count as limited support below.
        var (operatingSystem, build, isClient, osStatus) = ReadOperatingSystem();
        statuses.Add(osStatus);
        // The first target matrix is Windows 11 x64: a client edition from build 22000 on an x64
        // OS. Anything else, or a version that could not be read, is limited support.
        var isLimitedSupport = !(build >= 22000 && isClient && RuntimeInformation.OSArchitecture == Architecture.X64);

        // Availability follows the number of adapters found, while the detail text follows whether
        // the display collector reported a reason.
        var display = await CollectDisplayDriversAsync(ct).ConfigureAwait(false);
        var gpus = display.Drivers.Select(driver => new GpuInfo { Name = driver.DeviceName, DriverVersion = driver.DriverVersion, Source = "Win32_PnPSignedDriver" }).ToArray();
        statuses.Add(new CollectorStatus("gpu-inventory", "Видеоадаптеры", gpus.Length > 0 ? CollectorAvailability.Available : CollectorAvailability.Unavailable,
            display.Detail is null ? "Win32_PnPSignedDriver (класс DISPLAY): видеоадаптеры и версии их драйверов." : $"Видеоадаптеры не прочитаны: {display.Detail}"));
        return new HardwareInventory(cpuName, coreCount, maxClockMhz, operatingSystem, build, isLimitedSupport, gpus, statuses);
    }

    /// <summary>
    /// Returns the display name, the numeric build, whether the installation type is "Client", and
    /// a status. Build 0 means the build was missing or not an integer.
    /// </summary>
    private static (string Name, int Build, bool IsClient, CollectorStatus Status) ReadOperatingSystem()
    {
        const string id = "os-version";
        const string name = "Версия Windows";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
            // A missing key yields the same defaults as an access failure, but with its own
            // message.
            if (key is null) return ("Не определено", 0, false, new CollectorStatus(id, name, CollectorAvailability.Unavailable, "Ключ CurrentVersion не найден; версия Windows не определена."));
            var product = key.GetValue("ProductName") as string;
            var displayVersion = key.GetValue("DisplayVersion") as string;
            // "22631" parses to 22631. A missing value, a non-string value or non-numeric text
            // gives 0.
            var build = int.TryParse(key.GetValue("CurrentBuildNumber") as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            // Windows 11 keeps "Windows 10" in ProductName; build 22000 is the first Windows 11.
            if (product is not null && build >= 22000 && product.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                product = "Windows 11" + product["Windows 10".Length..];
            var isClient = string.Equals(key.GetValue("InstallationType") as string, "Client", StringComparison.OrdinalIgnoreCase);
            // DisplayVersion is appended after a space only when it has text. A blank product name
            // falls back to "Не определено" whatever the version says.
            var text = string.IsNullOrWhiteSpace(product) ? "Не определено" : string.IsNullOrWhiteSpace(displayVersion) ? product.Trim() : $"{product.Trim()} {displayVersion.Trim()}";
            // Partial when the product name is absent or the build is 0, even though the key
            // itself was read.
            return (text, build, isClient, new CollectorStatus(id, name, product is null || build == 0 ? CollectorAvailability.Partial : CollectorAvailability.Available,
                "Реестр Windows NT\\CurrentVersion: выпуск, версия и сборка."));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return ("Не определено", 0, false, new CollectorStatus(id, name, CollectorAvailability.Unavailable, "Реестр CurrentVersion недоступен; версия Windows не определена."));
        }
    }

    /// <summary>
    /// Runs four independent parts: the dirty-flag lookup, free space per volume, the driver's
    /// failure prediction and physical drives with their volumes. Each part has its own failure
    /// handling. Statuses are returned in the order disk space, volume health, SMART, devices.
    /// </summary>
    private static async Task<StorageCollection> CollectStorageAsync(CancellationToken ct)
    {
        var statuses = new List<CollectorStatus>();
        // VolumeDirty is read first so every volume can be joined to it by its "C:" id; null
        // means the flag was not read.
        Dictionary<string, bool?>? dirtyByVolume = null;
        try
        {
            var rows = await QueryWmiAsync("SELECT DeviceID,VolumeDirty FROM Win32_LogicalDisk", ct).ConfigureAwait(false);
            dirtyByVolume = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
            // If two rows share a DeviceID, the later row wins. The key comparison ignores case.
            foreach (var row in rows) dirtyByVolume[Text(row, "DeviceID")] = Bool(row, "VolumeDirty");
        }
        catch (Exception exception) when (IsCollectorFailure(exception)) { }
        // Available as soon as the query returns, even with no rows. Volumes that are not found
        // then simply get a null IsDirty.
        var volumeHealth = dirtyByVolume is null
            ? new CollectorStatus("storage-volume-health", "Состояние томов", CollectorAvailability.Unavailable, "Win32_LogicalDisk недоступен; флаг VolumeDirty не проверен.")
            : new CollectorStatus("storage-volume-health", "Состояние томов", CollectorAvailability.Available, "Win32_LogicalDisk.VolumeDirty: флаг проверки файловой системы. CHKDSK не запускается.");

        var volumes = new List<DiskInfo>();
        CollectorStatus diskSpace;
        try
        {
            // For a system directory such as "C:\Windows\system32" the root is "C:\", the same
            // form DriveInfo.Name uses.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            var unreadable = 0;
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Cancellation throws OperationCanceledException, which the IOException and access
                // filters below do not catch, so it ends the whole storage collection.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var isSystem = string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase);
                    // Null both when the dirty flags were not read and when this volume had no
                    // row. GetValueOrDefault on a nullable-bool dictionary returns null for a
                    // missing key.
                    var isDirty = dirtyByVolume?.GetValueOrDefault(ToLogicalDiskId(drive.Name));
                    // An unready drive (empty reader, offline share) is listed with zero sizes,
                    // which the rules and the passport skip.
                    volumes.Add(drive.IsReady
                        ? new DiskInfo { Name = drive.Name, FileSystem = drive.DriveFormat, DriveType = drive.DriveType.ToString(), TotalBytes = drive.TotalSize, FreeBytes = drive.AvailableFreeSpace, IsSystem = isSystem, IsDirty = isDirty }
                        : new DiskInfo { Name = drive.Name, DriveType = drive.DriveType.ToString(), IsSystem = isSystem, IsDirty = isDirty });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A drive that vanished or refused access between enumeration and reading is
                    // left out; the others are kept.
                    unreadable++;
                }
            }
            // One skipped drive is enough to downgrade the status to Partial. The volumes that
            // were read are still returned.
            diskSpace = new CollectorStatus("disk-space", "Место на дисках", unreadable == 0 ? CollectorAvailability.Available : CollectorAvailability.Partial,
                unreadable == 0 ? "System.IO.DriveInfo: объём и свободное место томов. Файлы не удаляются." : "Часть томов недоступна для чтения; показаны прочитанные.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            diskSpace = new CollectorStatus("disk-space", "Место на дисках", CollectorAvailability.Unavailable, "Список томов недоступен; свободное место не определено.");
        }

        var smart = new List<SmartStatusObservation>();
        CollectorStatus smartStatus;
        try
        {
            // This class lives in the root\wmi namespace, not the default one. A null
            // PredictFailure is stored as false.
            foreach (var row in await QueryWmiAsync("SELECT InstanceName,PredictFailure,Reason FROM MSStorageDriver_FailurePredictStatus", ct, @"root\wmi").ConfigureAwait(false))
                smart.Add(new SmartStatusObservation { InstanceName = Text(row, "InstanceName"), PredictFailure = Bool(row, "PredictFailure") == true, ReasonCode = UInt(row, "Reason") });
            // Zero rows is reported as Limited rather than Available, because an empty answer says
            // nothing about drive health.
            smartStatus = new CollectorStatus("storage-smart", "SMART-прогноз отказа", smart.Count > 0 ? CollectorAvailability.Available : CollectorAvailability.Limited,
                smart.Count > 0 ? "MSStorageDriver_FailurePredictStatus: прогноз отказа от драйвера хранения. Отдельные SMART-атрибуты не читаются." : "Драйвер хранения не вернул ни одного накопителя (часто для NVMe и USB); отсутствие прогноза не подтверждает исправность.");
        }
        catch (Exception exception) when (IsCollectorFailure(exception))
        {
            smartStatus = new CollectorStatus("storage-smart", "SMART-прогноз отказа", CollectorAvailability.Unavailable, "MSStorageDriver_FailurePredictStatus недоступен (нужны права администратора или драйвер не поддерживает запрос); прогноз отказа не проверен.");
        }

        var devices = new List<StorageDeviceInfo>();
        CollectorStatus deviceStatus;
        try
        {
            // The partition links are read in a nested try. When they fail, the drive list is
            // still returned with empty volume lists and a Partial status.
            var drives = await QueryWmiAsync("SELECT DeviceID,Index,Caption,Model,SerialNumber,FirmwareRevision,InterfaceType,MediaType,Size,Status FROM Win32_DiskDrive", ct).ConfigureAwait(false);
            // Volumes per disk index come from the partition links, e.g. Antecedent
            // ...Win32_DiskPartition.DeviceID="Disk #0, Partition #2" and Dependent
            // ...Win32_LogicalDisk.DeviceID="C:". Without them no device gets a volume.
            Dictionary<int, string[]>? volumesByDisk = null;
            try
            {
                var links = await QueryWmiAsync("SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition", ct).ConfigureAwait(false);
                // Each link contributes a (disk index, volume id) pair only when both patterns
                // match. Worked case: disk 0 linked to "D:" and "C:" becomes ["C:", "D:"], which
                // DriveLetter shows as "C:, D:".
                volumesByDisk = links
                    .Select(row => (Disk: Regex.Match(Text(row, "Antecedent"), @"Disk #(\d+),"), Volume: Regex.Match(Text(row, "Dependent"), "DeviceID=\"([^\"]+)\"")))
                    .Where(link => link.Disk.Success && link.Volume.Success)
                    .GroupBy(link => int.Parse(link.Disk.Groups[1].Value, CultureInfo.InvariantCulture))
                    .ToDictionary(group => group.Key, group => group.Select(link => link.Volume.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray());
            }
            catch (Exception exception) when (IsCollectorFailure(exception)) { }
            foreach (var row in drives)
            {
                var index = Int(row, "Index");
                // A drive whose Index is missing, or that has no mapped volumes, gets an empty
                // array and an empty DriveLetter.
                string[] activeVolumes = index is not null && volumesByDisk is not null && volumesByDisk.TryGetValue(index.Value, out var mapped) ? mapped : [];
                devices.Add(new StorageDeviceInfo
                {
                    DeviceId = Text(row, "DeviceID"),
                    Name = Text(row, "Caption", "Не определено"),
                    Model = Text(row, "Model"),
                    MediaType = Text(row, "MediaType", "Не определено"),
                    SizeBytes = Long(row, "Size"),
                    FirmwareVersion = Text(row, "FirmwareRevision"),
                    OperationalStatus = Text(row, "Status"),
                    SerialNumber = CleanSerialNumber(TextOrNull(row, "SerialNumber")) ?? "",
                    InterfaceType = Text(row, "InterfaceType"),
                    DriveLetter = string.Join(", ", activeVolumes),
                    ActiveVolumes = activeVolumes,
                    Source = "Win32_DiskDrive"
                });
            }
            // The distinction matters downstream: without the links, drive temperatures cannot be
            // tied to volumes.
            deviceStatus = new CollectorStatus("storage-devices", "Физические накопители", volumesByDisk is null ? CollectorAvailability.Partial : CollectorAvailability.Available,
                volumesByDisk is null ? "Win32_DiskDrive прочитан, но тома с накопителями не сопоставлены; температура накопителей не привязывается." : "Win32_DiskDrive и Win32_LogicalDiskToPartition: накопители и их тома.");
        }
        catch (Exception exception) when (IsCollectorFailure(exception))
        {
            deviceStatus = new CollectorStatus("storage-devices", "Физические накопители", CollectorAvailability.Unavailable, "Win32_DiskDrive недоступен; физические накопители не перечислены.");
        }

        // Cleanup categories are not inventoried by the scan; they stay empty.
        return new StorageCollection(volumes, devices, smart, Array.Empty<SafeCleanupCategory>(), [diskSpace, volumeHealth, smartStatus, deviceStatus]);
    }

    /// <summary>
    /// Lists every interface the OS reports, loopback and tunnels included, with all of its unicast
    /// addresses. Only NetworkInformationException is turned into an Unavailable status.
    /// </summary>
    private static NetworkCollection CollectNetworkAdapters()
    {
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Select(adapter => new NetworkAdapterInfo
            {
                Name = adapter.Name,
                Type = adapter.NetworkInterfaceType.ToString(),
                Status = adapter.OperationalStatus.ToString(),
                IsUp = adapter.OperationalStatus == OperationalStatus.Up,
                IpAddresses = adapter.GetIPProperties().UnicastAddresses.Select(address => address.Address.ToString()).ToArray()
            }).ToArray();
            return new NetworkCollection(adapters, new CollectorStatus("network-config", "Сетевые адаптеры", CollectorAvailability.Available, "NetworkInterface: состояние адаптеров и их адреса. Сетевые настройки не меняются."));
        }
        catch (NetworkInformationException)
        {
            return new NetworkCollection(Array.Empty<NetworkAdapterInfo>(), new CollectorStatus("network-config", "Сетевые адаптеры", CollectorAvailability.Unavailable, "Список сетевых адаптеров недоступен; состояние подключения не проверено."));
        }
    }

    /// <summary>
    /// Opens the sensor library for CPU, GPU and storage, reads each hardware item once and closes
    /// it in finally, which runs on the early return as well. The readings then give the CPU
    /// temperature, per-GPU load and temperature, and one temperature per drive. Any handled
    /// failure discards every partial reading.
    /// </summary>
    private static SensorCollection CollectSensors(CancellationToken ct)
    {
        const string name = "Датчики";
        var readings = new List<SensorReading>();
        var gpus = new List<GpuInfo>();
        var storageTemperatures = new List<SensorReading>();
        var computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsStorageEnabled = true };
        try
        {
            computer.Open();
            // One timestamp is shared by all readings of this pass, so they all appear as taken at
            // the same moment.
            var sampledAt = DateTimeOffset.UtcNow;
            foreach (var hardware in computer.Hardware)
            {
                ct.ThrowIfCancellationRequested();
                var own = ReadSensors(hardware, sampledAt);
                readings.AddRange(own);
                // GPU load and temperature are looked up by sensor name among the readings of that
                // adapter. A missing sensor leaves the value null, which the snapshot's GPU load
                // status counts as unmeasured.
                if (hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
                {
                    // "GPU Core" is the library's name for the main engine load and die temperature.
                    gpus.Add(new GpuInfo
                    {
                        Name = hardware.Name,
                        UsagePercent = own.FirstOrDefault(reading => reading.Kind == nameof(SensorType.Load) && reading.Name == "GPU Core")?.Value,
                        TemperatureCelsius = own.FirstOrDefault(reading => reading.Kind == nameof(SensorType.Temperature) && reading.Name == "GPU Core")?.Value,
                        Source = "LibreHardwareMonitor"
                    });
                }
                else if (hardware.HardwareType == HardwareType.Storage)
                {
                    // One temperature per drive: the composite "Temperature" when the drive has
                    // several (NVMe), else its first.
                    var temperature = own.Where(reading => reading.Kind == nameof(SensorType.Temperature)).OrderBy(reading => reading.Name != "Temperature").FirstOrDefault();
                    // So storageTemperatures holds at most one reading per drive. False sorts
                    // before true, so readings "Temperature 1", "Temperature" and "Temperature 2"
                    // yield "Temperature".
                    if (temperature is not null) storageTemperatures.Add(temperature);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or DllNotFoundException or TypeInitializationException or NotSupportedException || IsCollectorFailure(exception))
        {
            return new SensorCollection(Array.Empty<SensorReading>(), null, Array.Empty<GpuInfo>(), Array.Empty<SensorReading>(),
                new CollectorStatus("sensors", name, CollectorAvailability.Unavailable, $"Библиотека датчиков не открылась: {Truncate(exception.Message, 300)}"));
        }
        finally { computer.Close(); }

        // Matches on the hardware type's enum name, which ReadSensors records for sub-hardware
        // readings too.
        var cpuTemperatures = readings.Where(reading => reading.HardwareType == nameof(HardwareType.Cpu) && reading.Kind == nameof(SensorType.Temperature)).ToArray();
        // The package (Intel) or Tctl/Tdie (AMD) sensor stands for the whole CPU; without one the
        // hottest core is taken.
        var cpuTemperature = (cpuTemperatures.FirstOrDefault(reading => reading.Name is "CPU Package" or "Core (Tctl/Tdie)") ?? cpuTemperatures.MaxBy(reading => reading.Value))?.Value;
        // Worked cases: no readings gives Unavailable. GPU readings without any CPU temperature
        // give Partial. A CPU temperature from any source gives Available.
        var status = readings.Count == 0
            ? new CollectorStatus("sensors", name, CollectorAvailability.Unavailable, "LibreHardwareMonitor не нашёл доступных датчиков; части датчиков нужны права администратора.")
            : cpuTemperature is null
                ? new CollectorStatus("sensors", name, CollectorAvailability.Partial, "Датчики прочитаны, но температура CPU не найдена.")
                : new CollectorStatus("sensors", name, CollectorAvailability.Available, "LibreHardwareMonitor: температура и загрузка CPU, GPU и накопителей в момент снимка.");
        return new SensorCollection(readings, cpuTemperature, gpus, storageTemperatures, status);
    }

    /// <summary>
    /// Temperature and load sensors of the hardware and its sub-hardware that hold a value after
    /// one update.
    /// </summary>
    private static List<SensorReading> ReadSensors(IHardware hardware, DateTimeOffset sampledAt)
    {
        // The parent is updated once before its sub-hardware, and each sub-hardware item is
        // updated inside the loop. Every reading is labelled with the parent's identifier, name
        // and type, so sub-hardware sensors count under the parent in the CPU and GPU lookups.
        hardware.Update();
        var readings = new List<SensorReading>();
        foreach (var item in new[] { hardware }.Concat(hardware.SubHardware))
        {
            if (!ReferenceEquals(item, hardware)) item.Update();
            foreach (var sensor in item.Sensors)
            {
                // Sensors with no value after the update are skipped, as are all types other than
                // temperature and load.
                if (sensor.Value is not { } value || sensor.SensorType is not (SensorType.Temperature or SensorType.Load)) continue;
                readings.Add(new SensorReading(hardware.Identifier.ToString(), hardware.Name, hardware.HardwareType.ToString(), sensor.Identifier.ToString(), sensor.Name, sensor.SensorType.ToString(), value,
                    sensor.SensorType == SensorType.Temperature ? "°C" : "%", "LibreHardwareMonitor")
                {
                    TelemetryMode = "Разовое чтение",
                    MinimumValue = sensor.Min,
                    MaximumValue = sensor.Max,
                    Timestamp = sampledAt
                });
            }
        }
        return readings;
    }

    /// <summary>
    /// Joins device entities and signed-driver rows on DeviceID, ignoring case. Entities matched by
    /// a driver row are removed, and the ones left over are appended afterwards, so a device found
    /// by both queries appears once. If one query fails, the other still contributes.
    /// </summary>
    private static async Task<DriverCollection> CollectDriversAsync(CancellationToken ct)
    {
        var entries = new List<DriverEntry>();
        var failures = new List<string>();
        // Merge device status from Win32_PnPEntity with driver details from Win32_PnPSignedDriver.
        // Devices without a signed-driver row are still listed, with an undetermined version.
        var pnpByDevice = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in await QueryWmiAsync(
                "SELECT DeviceID,Name,ConfigManagerErrorCode,Status FROM Win32_PnPEntity",
                ct).ConfigureAwait(false))
            {
                // Keyed by DeviceID with the last row winning, which gives each device id one
                // entity for the join below.
                pnpByDevice[Text(p, "DeviceID")] = p;
            }
        }
        catch (Exception ex) when (IsCollectorFailure(ex))
        {
            // No status detail keeps the list available from the signed-driver source.
            failures.Add("Коды устройств недоступны.");
        }
        try
        {
            foreach (var r in await QueryWmiAsync(
                "SELECT DeviceID,DeviceName,Manufacturer,DriverVersion,DriverDate,DeviceClass,IsSigned,InfName,DriverProviderName FROM Win32_PnPSignedDriver",
                ct).ConfigureAwait(false))
            {
                // When entities were not read, or none matches, pnp stays null and the name,
                // status and problem code fall back to their defaults.
                pnpByDevice.TryGetValue(Text(r, "DeviceID"), out var pnp);
                entries.Add(new DriverEntry
                {
                    DeviceId = Text(r, "DeviceID"),
                    DeviceName = Text(r, "DeviceName", pnp is null ? "Устройство без названия" : Text(pnp, "Name", "Устройство без названия")),
                    Manufacturer = Text(r, "Manufacturer", "Не определён"), DriverVersion = Text(r, "DriverVersion", "Не определена"),
                    DriverDate = WmiDate(r), DeviceClass = Text(r, "DeviceClass"),
                    Status = pnp is null ? "Не проверено" : Text(pnp, "Status", "Не проверено"),
                    ProblemCode = pnp is null ? null : Int(pnp, "ConfigManagerErrorCode"),
                    IsSigned = r.GetValueOrDefault("IsSigned") as bool?,
                    InfName = Text(r, "InfName"), ProviderName = Text(r, "DriverProviderName")
                });
                // Removal happens after the entry is built. A later driver row with the same
                // DeviceID no longer finds the entity and gets the fallback status.
                pnpByDevice.Remove(Text(r, "DeviceID"));
            }
        }
        catch (Exception ex) when (IsCollectorFailure(ex))
        {
            failures.Add("Сведения о версиях драйверов недоступны.");
        }
        foreach (var p in pnpByDevice.Values)
        {
            entries.Add(new DriverEntry
            {
                DeviceId = Text(p, "DeviceID"), DeviceName = Text(p, "Name", "Устройство без названия"),
                ProblemCode = Int(p, "ConfigManagerErrorCode"), Status = Text(p, "Status", "Не проверено"),
                DriverVersion = "Не определена"
            });
        }
        // Worked cases: both queries fail, leaving no entries, gives Unavailable. One failure with
        // entries from the other query gives Partial. Two successes give Available even when the
        // list is empty.
        var status = failures.Count == 0 ? CollectorAvailability.Available : entries.Count > 0 ? CollectorAvailability.Partial : CollectorAvailability.Unavailable;
        // Sorted by device name with the current culture, ignoring case, so the order depends on
        // the culture the process runs under.
        return new DriverCollection(entries.OrderBy(e => e.DeviceName, StringComparer.CurrentCultureIgnoreCase).ToArray(),
            new CollectorStatus("drivers", "Драйверы и устройства", status,
                failures.Count == 0 ? "Win32_PnPSignedDriver + Win32_PnPEntity. Дата драйвера не определяет его актуальность; обновления и загрузки не выполняются." : string.Join(" ", failures)));
    }

    /// <summary>
    /// Starts five startup sources in parallel and waits for all of them. Task.WhenAll rethrows if
    /// any source faults or is cancelled, so results are read only once all have succeeded. The
    /// merge then drops duplicates, and the statuses are folded into one combined status placed
    /// before the individual ones.
    /// </summary>
    private static async Task<StartupCollection> CollectStartupAsync(CancellationToken ct)
    {
        // Throws before any source task is started when the token is already cancelled.
        ct.ThrowIfCancellationRequested();
        var runTask = Task.Run(() => CollectRegistryStartup(ct), ct);
        var folderTask = Task.Run(() => CollectStartupFolders(ct), ct);
        var scheduledTask = Task.Run(() => CollectScheduledTasks(ct), ct);
        var automaticServicesTask = CollectAutomaticServicesAsync(ct);
        var wmiTask = CollectWmiAutostartAsync(ct);
        await Task.WhenAll(
            runTask, folderTask, scheduledTask, automaticServicesTask, wmiTask)
            .ConfigureAwait(false);
        // The order is load-bearing: Run and startup-folder entries are merged before the WMI
        // entries. That way the WMI duplicate check below already knows every persistent command.
        var collections = new[]
        {
            runTask.Result, folderTask.Result, scheduledTask.Result, automaticServicesTask.Result, wmiTask.Result
        };

        var entries = new List<StartupEntry>();
        // Normalized commands of kept Run and startup-folder entries, used to drop matching WMI
        // rows.
        var persistentCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Kind, scope, name and normalized command keys of Run and startup-folder entries seen so
        // far.
        var persistentCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var collection in collections)
        {
            foreach (var entry in collection.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // An empty normalized command exempts a WMI entry from the duplicate check and is
                // never recorded as persistent.
                var normalizedCommand = NormalizeStartupCommand(entry.Command);
                // A WMI row that repeats a command already owned by a Run or startup-folder entry
                // is skipped; other WMI rows remain additive.
                if (entry.Kind == "WMI inventory" && normalizedCommand.Length > 0 &&
                    persistentCommands.Contains(normalizedCommand))
                {
                    continue;
                }
                // Identical Run or startup-folder rows from different sources are kept only once
                // in the merged snapshot.
                if (entry.Kind is "Run" or "Папка автозагрузки")
                {
                    // Two rows match only if kind, scope, name and normalized command all agree,
                    // ignoring case. The same command under two different names is kept twice.
                    var candidateKey = $"{entry.Kind}|{entry.Scope}|{entry.Name}|{normalizedCommand}";
                    if (!persistentCandidates.Add(candidateKey)) { continue; }
                }
                entries.Add(entry);
                // A skipped duplicate never reaches this point, but its command was already
                // recorded by the first copy.
                if (entry.Kind is "Run" or "Папка автозагрузки" && normalizedCommand.Length > 0)
                {
                    persistentCommands.Add(normalizedCommand);
                }
            }
        }
        var statuses = collections.Select(s => s.Status).ToArray();
        // Worked cases: any mix that has at least one source not Unavailable gives Partial, for
        // example Available with Unavailable or Limited with Unavailable. Only all Unavailable
        // gives Unavailable.
        var combined = statuses.All(status => status.Status == CollectorAvailability.Available)
            ? CollectorAvailability.Available
            : statuses.Any(status => status.Status != CollectorAvailability.Unavailable)
                ? CollectorAvailability.Partial
                : CollectorAvailability.Unavailable;
        const string description = "Read-only: Run/RunOnce (HKCU/HKLM, 32/64 bit), папки Startup, задачи с триггером загрузки/входа, авто-службы и WMI. Издатель — только метаданные локального EXE, если его удалось безопасно прочитать; влияние на загрузку не измеряется.";
        var combinedStatus = new CollectorStatus("startup", "Автозагрузка", combined, description);
        // Sorted by kind and then by name with the current culture, ignoring case. The merge order
        // above does not survive into the result.
        var sorted = entries.OrderBy(e => e.Kind, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Place the combined startup status first in the source list, followed by each individual source.
        IReadOnlyList<CollectorStatus> allSources = [combinedStatus, .. statuses];
        return new StartupCollection(sorted, combinedStatus, allSources);
    }
}
