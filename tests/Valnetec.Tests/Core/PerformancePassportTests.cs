using System.Security.Cryptography;
using System.Text;
using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Services;

namespace Valnetec.Tests.Core;

public sealed class PerformancePassportTests
{
    private const string SingleSnapshotNote = "Это одиночный диагностический снимок";

    [Fact]
    public void ScanReportBecomesPassportWithMetricsLimitationsEvidenceAndFingerprints()
    {
        var report = CoreScans.Desktop();
        IPerformancePassportBuilder builder = new PerformancePassportBuilder();

        var passport = builder.FromScanReport(report);
        var context = PerformancePassportBuilder.CreateContext(report);

        Assert.Equal(("Паспорт производительности", report.CompletedAt, report.Id, PerformanceScenarioKind.System),
            (passport.Name, passport.CapturedAt, passport.ScanId, passport.Scenario));
        Assert.Equal(
            ["cpu.usage", "memory.usage_percent", "memory.available_bytes", "cpu.temperature", "disk.c.free", "disk.d.free",
             "gpu.nvidia-geforce-rtx-3070.usage", "gpu.nvidia-geforce-rtx-3070.temperature"],
            passport.Metrics.Select(m => m.Id));
        var values = passport.Metrics.ToDictionary(m => m.Id);
        Assert.Equal(40, values["cpu.usage"].Value);
        Assert.Equal(56.25, values["memory.usage_percent"].Value);
        Assert.Equal(14d * CoreScans.Gb, values["memory.available_bytes"].Value);
        Assert.Equal(PerformanceMetricDirection.HigherIsBetter, values["disk.c.free"].Direction);
        Assert.Equal(40, values["disk.c.free"].Value);
        Assert.Equal(48, values["gpu.nvidia-geforce-rtx-3070.temperature"].Value);
        // The GPU load collector is unavailable, so its reading is dropped even though the snapshot holds one.
        var gpuLoad = values["gpu.nvidia-geforce-rtx-3070.usage"];
        Assert.Equal((null, CollectorAvailability.Unavailable), (gpuLoad.Value, gpuLoad.Availability));
        Assert.NotEmpty(gpuLoad.Detail);

        Assert.Equal(["Замер выполнен без игровой нагрузки.", "Загрузка GPU: Счётчики WDDM недоступны", "Сеть"], passport.Limitations.Take(3));
        Assert.StartsWith(SingleSnapshotNote, Assert.Single(passport.Limitations.Skip(3)));

        Assert.Equal(["system", "device", "collector.cpu", "collector.ram", "collector.disk-space", "collector.drivers",
            "collector.sensors", "collector.gpu-load", "collector.network-config"], passport.Evidence.Select(e => e.Id));
        Assert.Equal("Windows 11 Pro (build 22631)", passport.Evidence[0].Value);
        Assert.Equal(("Unavailable", "Счётчики WDDM недоступны"), (passport.Evidence[7].Value, passport.Evidence[7].Detail));

        Assert.Equal(context, passport.Context);
        var device = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("AMD Ryzen 7 5800X\n8\n16\n34359738368\nNVIDIA GeForce RTX 3070")));
        Assert.Equal(device, context.DeviceFingerprint);
        Assert.Matches("^[0-9A-F]{64}$", context.DriverSetFingerprint);
        Assert.Matches("^[0-9A-F]{64}$", context.ConfigurationFingerprint);
        Assert.Equal(("Windows 11 Pro", 22631, 1, MeasurementReliability.SingleObservation),
            (context.OperatingSystem, context.WindowsBuild, context.MeasurementSampleCount, context.MeasurementReliability));
    }

    [Fact]
    public void FingerprintsIgnoreEnumerationOrderButFollowChangesAndStayEmptyWhenUnknown()
    {
        var report = CoreScans.Desktop();
        var context = PerformancePassportBuilder.CreateContext(report);

        var reordered = PerformancePassportBuilder.CreateContext(report with { Drivers = report.Drivers.Reverse().ToArray() });
        Assert.Equal(context.DriverSetFingerprint, reordered.DriverSetFingerprint);
        var updated = PerformancePassportBuilder.CreateContext(report with
        {
            Drivers = [report.Drivers[0] with { DriverVersion = "32.0.15.6590" }, report.Drivers[1]]
        });
        Assert.NotEqual(context.DriverSetFingerprint, updated.DriverSetFingerprint);

        // Collectors that were not reported Available give no fingerprint instead of a hash of partial data.
        var unknown = PerformancePassportBuilder.CreateContext(report with
        {
            Snapshot = report.Snapshot with { Capabilities = [], CpuName = "Не определено", OperatingSystem = "Не определено", WindowsBuild = 0 }
        });
        Assert.Equal(("", "", "", "", null), (unknown.DeviceFingerprint, unknown.DriverSetFingerprint,
            unknown.ConfigurationFingerprint, unknown.OperatingSystem, unknown.WindowsBuild));
    }

    [Fact]
    public void CallerContextNameAndMissingReadingsShapeThePassport()
    {
        var report = CoreScans.Desktop() with { CompletedAt = default };
        report = report with
        {
            Snapshot = report.Snapshot with
            {
                Disks = [new DiskInfo { Name = @"E:\", DriveType = "Fixed", TotalBytes = 0 }],
                Capabilities = [.. CoreScans.Collectors.Where(c => c.Id != "sensors"), new("sensors", "Датчики", CollectorAvailability.Unavailable, "")]
            }
        };
        var repeated = PerformancePassportBuilder.CreateContext(report) with
        {
            MeasurementSampleCount = 3,
            MeasurementReliability = MeasurementReliability.RepeatedAndConsistent
        };

        var passport = new PerformancePassportBuilder().FromScanReport(report, repeated, "  До обновления драйвера  ");

        Assert.Equal(("До обновления драйвера", report.Snapshot.CapturedAt), (passport.Name, passport.CapturedAt));
        Assert.DoesNotContain(passport.Limitations, l => l.StartsWith(SingleSnapshotNote, StringComparison.Ordinal));
        Assert.Contains("Датчики", passport.Limitations);
        var values = passport.Metrics.ToDictionary(m => m.Id, m => m.Value);
        Assert.Null(values["disk.e.free"]);
        Assert.Null(values["cpu.temperature"]);

        var twoSingle = new PerformancePassportBuilder().FromScanReport(report, repeated with { MeasurementReliability = MeasurementReliability.RepeatedButVariable });
        Assert.Contains(twoSingle.Limitations, l => l.StartsWith(SingleSnapshotNote, StringComparison.Ordinal));
    }
}
