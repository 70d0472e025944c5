using Valnetec.Core.Models;
using Valnetec.Core.Rules;
using Valnetec.Core.Services;

namespace Valnetec.Tests.Core;

public sealed class QuickRuleEngineTests
{
    private const long Gb = 1024L * 1024 * 1024;

    private static CollectorStatus Status(string id, CollectorAvailability availability) => new(id, id, availability, "");

    private static StartupEntry Startup(int i, string kind = "Run", bool? enabled = true) =>
        new() { Name = "App" + i, Command = $@"C:\Program Files\App{i}\app.exe", Kind = kind, IsEnabled = enabled };

    private static IReadOnlyList<string> Ids(SystemSnapshot snapshot, IReadOnlyList<StartupEntry>? startup = null, IReadOnlyList<DriverEntry>? drivers = null) =>
        new QuickRuleEngine().Evaluate(snapshot, startup ?? [], drivers ?? []).Select(f => f.Id).ToArray();

    [Fact]
    public void ScanWithFullDiskMemoryPressureBrokenGpuApipaAndBusyStartupGivesFindingsInRuleOrder()
    {
        var snapshot = new SystemSnapshot
        {
            OperatingSystem = "Windows 11 Pro",
            TotalMemoryBytes = 16UL * (ulong)Gb,
            AvailableMemoryBytes = 3UL * (ulong)Gb / 4,
            CpuUsagePercent = 35,
            CpuSampleDurationSeconds = 1,
            Disks =
            [
                new DiskInfo { Name = @"C:\", DriveType = "Fixed", TotalBytes = 100 * Gb, FreeBytes = 5 * Gb, IsSystem = true },
                // An unready card-reader volume reports zero size; it must not read as "0% free".
                new DiskInfo { Name = @"E:\", DriveType = "Fixed", TotalBytes = 0, FreeBytes = 0 }
            ],
            NetworkAdapters =
            [
                new NetworkAdapterInfo { Name = "Ethernet", Type = "Ethernet", Status = "Up", IsUp = true, IpAddresses = ["fe80::1c2d:3e4f:5a6b:7c8d", "169.254.12.7"] },
                new NetworkAdapterInfo { Name = "Loopback Pseudo-Interface 1", Type = "Loopback", Status = "Up", IsUp = true, IpAddresses = ["127.0.0.1"] }
            ],
            Capabilities =
            [
                Status("disk-space", CollectorAvailability.Available), Status("ram", CollectorAvailability.Available),
                Status("drivers", CollectorAvailability.Available), Status("network-config", CollectorAvailability.Available),
                Status("startup", CollectorAvailability.Available)
            ]
        };
        var startup = Enumerable.Range(0, 6).Select(i => Startup(i))
            .Concat(Enumerable.Range(6, 3).Select(i => Startup(i, "Папка автозагрузки", enabled: null)))
            .Concat(Enumerable.Range(9, 3).Select(i => Startup(i, "Запланированная задача")))
            .Append(Startup(12, enabled: false))
            .Append(Startup(13, "Служба Windows"))
            .ToArray();
        DriverEntry[] drivers =
        [
            new() { DeviceId = @"PCI\VEN_10DE&DEV_2484", DeviceName = "NVIDIA GeForce RTX 3070", ProblemCode = 43 },
            new() { DeviceId = @"USB\VID_046D&PID_C52B", DeviceName = "Logitech USB Receiver", ProblemCode = 0 }
        ];

        IRuleEngine engine = new QuickRuleEngine();
        var findings = engine.Evaluate(snapshot, startup, drivers);

        Assert.Equal(["DISK-SPACE-001", "MEMORY-PRESSURE-001", "DEVICE-PROBLEM-001", "NET-APIPA-001", "STARTUP-REVIEW-001"], findings.Select(f => f.Id));
        var disk = findings[0];
        Assert.Equal(@"Мало свободного места на C:\", disk.Title);
        Assert.Equal(FindingSeverity.Warning, disk.Severity);
        Assert.Equal("5.0 ГБ (5.0%)", disk.Evidence[0].Value.Replace(',', '.'));
        Assert.Equal("95.3%", findings[1].Evidence[0].Value);
        Assert.Equal(FindingSeverity.Warning, findings[2].Severity);
        Assert.Equal("43", findings[2].Evidence[0].Value);
        Assert.Equal("169.254.12.7", findings[3].Evidence[0].Value);
        Assert.Equal(FindingConfidence.Probable, findings[3].Confidence);
        Assert.Equal("12", findings[4].Evidence[0].Value);
    }

    [Fact]
    public void DiskRuleNeedsBothLimitsOnAUsableFixedVolumeAndTurnsCriticalBelowThreePercent()
    {
        SystemSnapshot With(params DiskInfo[] disks) => new() { Disks = disks };

        // 8% free but 40 GB left: not flagged.
        Assert.Empty(Ids(With(new DiskInfo { Name = @"C:\", DriveType = "Fixed", TotalBytes = 500 * Gb, FreeBytes = 40 * Gb })));
        // 15% free but only 15 GB: not flagged either.
        Assert.Empty(Ids(With(new DiskInfo { Name = @"C:\", DriveType = "Fixed", TotalBytes = 100 * Gb, FreeBytes = 15 * Gb })));
        Assert.Empty(Ids(With(new DiskInfo { Name = @"F:\", DriveType = "Removable", TotalBytes = 32 * Gb, FreeBytes = Gb / 2 })));

        var critical = new QuickRuleEngine().Evaluate(With(new DiskInfo { Name = @"C:\", DriveType = "Fixed", TotalBytes = 100 * Gb, FreeBytes = 2 * Gb }), [], []);
        Assert.Equal(FindingSeverity.Critical, Assert.Single(critical).Severity);

        var unavailable = With(new DiskInfo { Name = @"C:\", DriveType = "Fixed", TotalBytes = 100 * Gb, FreeBytes = 2 * Gb }) with
        {
            Capabilities = [Status("disk-space", CollectorAvailability.Unavailable)]
        };
        Assert.Empty(Ids(unavailable));
    }

    [Fact]
    public void MemoryAndCpuRulesNeedEveryConditionAndAReadSample()
    {
        // 92% used with 1.5 GB still available is not pressure; 0.8 GB is.
        var ok = new SystemSnapshot { TotalMemoryBytes = 20UL * (ulong)Gb, AvailableMemoryBytes = 3UL * (ulong)Gb / 2 };
        var low = new SystemSnapshot { TotalMemoryBytes = 10UL * (ulong)Gb, AvailableMemoryBytes = 4UL * (ulong)Gb / 5 };
        Assert.Empty(Ids(ok));
        Assert.Equal(["MEMORY-PRESSURE-001"], Ids(low));
        Assert.Empty(Ids(low with { Capabilities = [Status("ram", CollectorAvailability.Unavailable)] }));

        Assert.Empty(Ids(new SystemSnapshot { CpuUsagePercent = 97, CpuSampleDurationSeconds = 0 }));
        var cpu = Assert.Single(new QuickRuleEngine().Evaluate(new SystemSnapshot { CpuUsagePercent = 97, CpuSampleDurationSeconds = 0.5 }, [], []));
        Assert.Equal(("CPU-SAMPLE-001", FindingConfidence.NeedsVerification), (cpu.Id, cpu.Confidence));
    }

    [Fact]
    public void DeviceCodesStorageFlagsAndSupportNoteFollowTheirSources()
    {
        DriverEntry[] drivers =
        [
            new() { DeviceName = "Intel Wi-Fi 6 AX201", ProblemCode = 22 },
            new() { DeviceName = "Realtek Audio", ProblemCode = null }
        ];
        var disabled = Assert.Single(new QuickRuleEngine().Evaluate(new SystemSnapshot(), [], drivers));
        Assert.Equal(FindingSeverity.Information, disabled.Severity);
        Assert.Empty(Ids(new SystemSnapshot { Capabilities = [Status("drivers", CollectorAvailability.Unavailable)] }, drivers: drivers));

        var snapshot = new SystemSnapshot
        {
            Disks = [new DiskInfo { Name = @"D:\", IsDirty = true }, new DiskInfo { Name = @"E:\", IsDirty = null }],
            SmartStatusObservations = [new SmartStatusObservation { InstanceName = @"SCSI\Disk&Ven_NVMe\0", PredictFailure = true, Source = "MSStorageDriver_FailurePredictStatus" }],
            IsLimitedSupport = true
        };
        Assert.Equal(["DISK-DIRTY-001", "DISK-SMART-001", "SUPPORT-MATRIX-001"], Ids(snapshot));
    }

    [Fact]
    public void NetworkRulesCountOnlyPhysicalAdaptersAndLinkDownNeedsAnAvailableCollector()
    {
        NetworkAdapterInfo[] down =
        [
            new() { Name = "Ethernet", Type = "Ethernet", Status = "Down" },
            new() { Name = "Wi-Fi", Type = "Wireless80211", Status = "Down" },
            new() { Name = "vEthernet (WSL)", Type = "Tunnel", Status = "Up", IsUp = true }
        ];
        Assert.Empty(Ids(new SystemSnapshot { NetworkAdapters = down }));
        Assert.Equal(["NET-LINK-001"], Ids(new SystemSnapshot { NetworkAdapters = down, Capabilities = [Status("network-config", CollectorAvailability.Available)] }));

        // A routable IPv4 address next to the link-local one means DHCP did answer.
        var mixed = new NetworkAdapterInfo { Name = "Wi-Fi", Type = "Wireless80211", Status = "Up", IsUp = true, IpAddresses = ["169.254.1.1", "192.168.1.34"] };
        Assert.Empty(Ids(new SystemSnapshot { NetworkAdapters = [mixed] }));
    }

    [Fact]
    public void StartupReviewStartsAtTwelveCountedEntries()
    {
        var eleven = Enumerable.Range(0, 11).Select(i => Startup(i)).ToArray();
        Assert.Empty(Ids(new SystemSnapshot(), eleven));
        Assert.Empty(Ids(new SystemSnapshot(), [.. eleven, Startup(11, "WMI inventory")]));
        Assert.Equal(["STARTUP-REVIEW-001"], Ids(new SystemSnapshot(), [.. eleven, Startup(11, "Запланированная задача", enabled: null)]));
        Assert.Empty(Ids(new SystemSnapshot { Capabilities = [Status("startup", CollectorAvailability.Unavailable)] }, [.. eleven, Startup(11)]));
    }
}
