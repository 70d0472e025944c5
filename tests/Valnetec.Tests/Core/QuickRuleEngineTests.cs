/*
 * Tests the quick rule engine, which turns a system snapshot plus startup and driver lists into
 * findings with fixed ids, severities and evidence. Most tests fill only the snapshot fields one
 * rule reads, so the other rules stay silent. The first test checks the order in which findings
 * come out. Collector statuses in Capabilities gate some rules differently. The disk rule is
 * skipped only when its collector is reported Unavailable, while the network link rule fires only
 * when its collector is reported Available.
 */
using Valnetec.Core.Models;
using Valnetec.Core.Rules;
using Valnetec.Core.Services;
using static Valnetec.Core.Models.CollectorAvailability;

namespace Valnetec.Tests.Core;

public sealed class QuickRuleEngineTests
{
    private const long Gb = CoreScans.Gb;

    private static CollectorStatus Status(string id, CollectorAvailability availability) => new(id, id, availability, "");

    private static StartupEntry Startup(string kind = "Run", bool? enabled = true) => new() { Name = "App", Kind = kind, IsEnabled = enabled };

    private static DiskInfo Disk(long total, long free, string type = "Fixed") => new() { Name = @"C:\", DriveType = type, TotalBytes = total, FreeBytes = free };

    /// <summary>
    /// Returns only the finding ids, with empty startup and driver lists by default.
    /// </summary>
    private static IReadOnlyList<string> Ids(SystemSnapshot snapshot, IReadOnlyList<StartupEntry>? startup = null, IReadOnlyList<DriverEntry>? drivers = null) =>
        new QuickRuleEngine().Evaluate(snapshot, startup ?? [], drivers ?? []).Select(f => f.Id).ToArray();

    [Fact]
    public void TroubledScanGivesItsFindingsInRuleOrder()
    {
        var snapshot = new SystemSnapshot
        {
            TotalMemoryBytes = 16UL * Gb,
            AvailableMemoryBytes = 3UL * Gb / 4,
            // An unready card-reader volume reports zero size; it must not read as "0% free".
            Disks = [Disk(100 * Gb, 5 * Gb), Disk(0, 0) with { Name = @"E:\" }],
            NetworkAdapters =
            [
                new() { Name = "Ethernet", Type = "Ethernet", IsUp = true, IpAddresses = ["fe80::1c2d:3e4f:5a6b:7c8d", "169.254.12.7"] },
                new() { Name = "Loopback", Type = "Loopback", IsUp = true, IpAddresses = ["127.0.0.1"] }
            ],
            Capabilities = [Status("disk-space", Available), Status("network-config", Available)]
        };
        // Six enabled Run entries, three startup-folder entries with unknown state and three
        // scheduled tasks give 12 counted entries. The disabled Run entry and the service entry
        // are left out, which is why the evidence reads 12.
        StartupEntry[] startup =
        [
            .. Enumerable.Repeat(Startup(), 6), .. Enumerable.Repeat(Startup("Папка автозагрузки", enabled: null), 3),
            .. Enumerable.Repeat(Startup("Запланированная задача"), 3), Startup(enabled: false), Startup("Служба Windows")
        ];
        DriverEntry[] drivers = [new() { DeviceName = "NVIDIA GeForce RTX 3070", ProblemCode = 43 }, new() { DeviceName = "USB Receiver", ProblemCode = 0 }];

        IRuleEngine engine = new QuickRuleEngine();
        var findings = engine.Evaluate(snapshot, startup, drivers);

        Assert.Equal(["DISK-SPACE-001", "MEMORY-PRESSURE-001", "DEVICE-PROBLEM-001", "NET-APIPA-001", "STARTUP-REVIEW-001"], findings.Select(f => f.Id));
        Assert.Equal(FindingSeverity.Warning, findings[0].Severity);
        // 5 GB free of 100 GB is 5.0%. The decimal separator depends on culture, so commas are
        // replaced before comparing.
        Assert.Equal("5.0 ГБ (5.0%)", findings[0].Evidence[0].Value.Replace(',', '.'));
        // Used memory is (16 − 0.75) / 16 = 95.3%.
        Assert.Equal("95.3%", findings[1].Evidence[0].Value);
        // Problem code 43 gives a Warning, while the device with code 0 adds no finding.
        Assert.Equal(("43", FindingSeverity.Warning), (findings[2].Evidence[0].Value, findings[2].Severity));
        // The link-local IPv4 address is the evidence; the IPv6 link-local address and the
        // loopback adapter are not reported.
        Assert.Equal("169.254.12.7", findings[3].Evidence[0].Value);
        Assert.Equal("12", findings[4].Evidence[0].Value);
    }

    [Fact]
    public void DiskRuleNeedsBothLimitsOnAFixedVolumeWhoseCollectorIsUsable()
    {
        // Neither 40 GB free of 500 GB (8%) nor 15 GB free of 100 GB (15%) triggers the rule,
        // while 5 GB of 100 GB does. A removable volume is ignored even when nearly full.
        Assert.Empty(Ids(new() { Disks = [Disk(500 * Gb, 40 * Gb)] }));
        Assert.Empty(Ids(new() { Disks = [Disk(100 * Gb, 15 * Gb)] }));
        Assert.Empty(Ids(new() { Disks = [Disk(32 * Gb, Gb / 2, "Removable")] }));
        // 2 GB free of 100 GB is Critical even with no collector status listed, but the same disk
        // is skipped once disk-space is reported Unavailable.
        var critical = new QuickRuleEngine().Evaluate(new() { Disks = [Disk(100 * Gb, 2 * Gb)] }, [], []);
        Assert.Equal(FindingSeverity.Critical, Assert.Single(critical).Severity);
        Assert.Empty(Ids(new() { Disks = [Disk(100 * Gb, 2 * Gb)], Capabilities = [Status("disk-space", Unavailable)] }));
    }

    [Fact]
    public void MemoryAndCpuRulesNeedEveryConditionAndAReadSample()
    {
        // 92% used with 1.5 GB still available is not pressure; 0.8 GB is.
        Assert.Empty(Ids(new() { TotalMemoryBytes = 20UL * Gb, AvailableMemoryBytes = 3UL * Gb / 2 }));
        // (10 − 0.8) / 10 = 92% used, about the same share as the case above, so the available
        // amount decides.
        var low = new SystemSnapshot { TotalMemoryBytes = 10UL * Gb, AvailableMemoryBytes = 4UL * Gb / 5 };
        Assert.Equal(["MEMORY-PRESSURE-001"], Ids(low));
        // A 97% reading with a sample duration of 0 gives no finding; only the 0.5 s sample
        // produces CPU-SAMPLE-001.
        Assert.Empty(Ids(new() { CpuUsagePercent = 97, CpuSampleDurationSeconds = 0 }));
        Assert.Equal(["CPU-SAMPLE-001"], Ids(new() { CpuUsagePercent = 97, CpuSampleDurationSeconds = 0.5 }));
    }

    [Fact]
    public void DisabledDeviceStorageFlagsAndSupportNote()
    {
        DriverEntry[] drivers = [new() { DeviceName = "Intel Wi-Fi 6 AX201", ProblemCode = 22 }, new() { DeviceName = "Realtek Audio" }];
        // Problem code 22 gives only an Information finding, and a driver entry without a code
        // gives none.
        Assert.Equal(FindingSeverity.Information, Assert.Single(new QuickRuleEngine().Evaluate(new(), [], drivers)).Severity);

        var snapshot = new SystemSnapshot
        {
            Disks = [new() { Name = @"D:\", IsDirty = true }, new() { Name = @"E:\", IsDirty = null }],
            SmartStatusObservations = [new() { InstanceName = @"SCSI\Disk&Ven_NVMe\0", PredictFailure = true }],
            IsLimitedSupport = true
        };
        // Only the volume flagged dirty with true is reported; null adds nothing.
        Assert.Equal(["DISK-DIRTY-001", "DISK-SMART-001", "SUPPORT-MATRIX-001"], Ids(snapshot));
    }

    [Fact]
    public void NetworkRulesCountOnlyPhysicalAdapters()
    {
        NetworkAdapterInfo[] down = [new() { Type = "Ethernet" }, new() { Type = "Wireless80211" }, new() { Type = "Tunnel", IsUp = true }];
        // Adapters that are down give no link finding unless network-config is reported Available.
        // The Tunnel adapter that is up does not count as a physical link.
        Assert.Empty(Ids(new() { NetworkAdapters = down }));
        Assert.Equal(["NET-LINK-001"], Ids(new() { NetworkAdapters = down, Capabilities = [Status("network-config", Available)] }));
        // A routable IPv4 address next to the link-local one means DHCP did answer.
        Assert.Empty(Ids(new() { NetworkAdapters = [new() { Type = "Wireless80211", IsUp = true, IpAddresses = ["169.254.1.1", "192.168.1.34"] }] }));
    }

    [Fact]
    public void StartupReviewStartsAtTwelveCountedEntries()
    {
        // Eleven enabled Run entries stay below the threshold. One scheduled task with unknown
        // state makes twelve and triggers the review.
        var eleven = Enumerable.Repeat(Startup(), 11).ToArray();
        Assert.Empty(Ids(new(), eleven));
        Assert.Equal(["STARTUP-REVIEW-001"], Ids(new(), [.. eleven, Startup("Запланированная задача", enabled: null)]));
    }
}
