/*
 * Tests how a scan report becomes a performance passport: which metrics and values it carries,
 * which limitations and evidence entries it lists, and how the context fingerprints are derived.
 * CreateContext is also called on its own. This shows that the passport embeds the same context
 * the builder computes, and that a caller-supplied context, a name and missing readings change the
 * result.
 */
using System.Security.Cryptography;
using System.Text;
using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Services;

namespace Valnetec.Tests.Core;

public sealed class PerformancePassportTests
{
    /// <summary>
    /// This is the prefix of the limitation added when a passport rests on a single snapshot. The
    /// tests only match the start of the text.
    /// </summary>
    private const string SingleSnapshotNote = "Это одиночный диагностический снимок";

    [Fact]
    public void ScanReportBecomesPassportWithMetricsLimitationsEvidenceAndFingerprints()
    {
        var report = CoreScans.Desktop();
        IPerformancePassportBuilder builder = new PerformancePassportBuilder();

        var passport = builder.FromScanReport(report);
        var context = PerformancePassportBuilder.CreateContext(report);

        Assert.Equal(("Паспорт производительности", report.CompletedAt, report.Id), (passport.Name, passport.CapturedAt, passport.ScanId));
        const string gpu = "gpu.nvidia-geforce-rtx-3070";
        // Metric order follows the report: CPU, memory, CPU temperature, one free-space metric per
        // disk, then a usage and a temperature metric per GPU. The GPU id is built from the
        // lower-cased, hyphenated device name.
        Assert.Equal(["cpu.usage", "memory.usage_percent", "memory.available_bytes", "cpu.temperature", "disk.c.free", "disk.d.free", gpu + ".usage", gpu + ".temperature"],
            passport.Metrics.Select(m => m.Id));
        Assert.Equal([40, 56.25, 14d * CoreScans.Gb, 61, 40, 60, null, 48], passport.Metrics.Select(m => m.Value));
        // The GPU load collector is unavailable, so its reading is dropped even though the snapshot holds one.
        Assert.Equal(CollectorAvailability.Unavailable, passport.Metrics[6].Availability);
        Assert.NotEmpty(passport.Metrics[6].Detail);

        // The first three limitations are fixed texts in this order. Exactly one more follows, the
        // single-snapshot note, because the default context has one sample.
        Assert.Equal(["Замер выполнен без игровой нагрузки.", "Загрузка GPU: Счётчики WDDM недоступны", "Сеть"], passport.Limitations.Take(3));
        Assert.StartsWith(SingleSnapshotNote, Assert.Single(passport.Limitations.Skip(3)));

        // Evidence starts with the system and device entries, then has one entry per collector.
        // That makes Evidence[7] the sixth collector, the unavailable one, whose value is the
        // availability name and whose detail is the collector message.
        Assert.Equal(["system", "device", .. CoreScans.Collectors.Select(c => "collector." + c.Id)], passport.Evidence.Select(e => e.Id));
        Assert.Equal("Windows 11 Pro (build 22631)", passport.Evidence[0].Value);
        Assert.Equal(("Unavailable", "Счётчики WDDM недоступны"), (passport.Evidence[7].Value, passport.Evidence[7].Detail));

        Assert.Equal(context, passport.Context);
        // The device fingerprint is the upper-case hex SHA-256 of five device fields joined by
        // newlines in UTF-8. The other two fingerprints are only checked for the same 64-character
        // shape.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("AMD Ryzen 7 5800X\n8\n16\n34359738368\nNVIDIA GeForce RTX 3070"))),
            context.DeviceFingerprint);
        Assert.Matches("^[0-9A-F]{64}$", context.DriverSetFingerprint);
        Assert.Matches("^[0-9A-F]{64}$", context.ConfigurationFingerprint);
        // A scan report alone yields a sample count of 1.
        Assert.Equal(("Windows 11 Pro", 22631, 1), (context.OperatingSystem, context.WindowsBuild, context.MeasurementSampleCount));
    }

    [Fact]
    public void FingerprintsIgnoreEnumerationOrderButFollowChangesAndStayEmptyWhenUnknown()
    {
        var report = CoreScans.Desktop();
        var driverSetFingerprint = PerformancePassportBuilder.CreateContext(report).DriverSetFingerprint;

        // Reversing the driver list leaves the hash unchanged, so the hash does not depend on list
        // order. Changing one driver version does change it.
        Assert.Equal(driverSetFingerprint, PerformancePassportBuilder.CreateContext(report with { Drivers = report.Drivers.Reverse().ToArray() }).DriverSetFingerprint);
        Assert.NotEqual(driverSetFingerprint, PerformancePassportBuilder.CreateContext(report with
        {
            Drivers = [report.Drivers[0] with { DriverVersion = "32.0.15.6590" }, report.Drivers[1]]
        }).DriverSetFingerprint);

        // Collectors not reported Available give no fingerprint instead of a hash of partial data.
        var unknown = PerformancePassportBuilder.CreateContext(report with
        {
            Snapshot = report.Snapshot with { Capabilities = [], CpuName = "Не определено", OperatingSystem = "Не определено", WindowsBuild = 0 }
        });
        // With no collector statuses and placeholder names, every fingerprint is empty, the
        // operating system is an empty string and a build of 0 becomes null.
        Assert.Equal(("", "", "", "", null), (unknown.DeviceFingerprint, unknown.DriverSetFingerprint,
            unknown.ConfigurationFingerprint, unknown.OperatingSystem, unknown.WindowsBuild));
    }

    [Fact]
    public void CallerContextNameAndMissingReadingsShapeThePassport()
    {
        var report = CoreScans.Desktop();
        // CompletedAt is cleared and the only disk has no size data, which exercises the fallbacks
        // checked below.
        report = report with { CompletedAt = default, Snapshot = report.Snapshot with { Disks = [new() { Name = @"E:\", DriveType = "Fixed" }] } };
        // A context of three repeated, consistent samples replaces the single-sample one that
        // CreateContext gives.
        var repeated = PerformancePassportBuilder.CreateContext(report) with
        {
            MeasurementSampleCount = 3,
            MeasurementReliability = MeasurementReliability.RepeatedAndConsistent
        };
        var builder = new PerformancePassportBuilder();

        var passport = builder.FromScanReport(report, repeated, "  До обновления  ");

        // The name is trimmed, and with no completion time the capture time falls back to the
        // snapshot's own time.
        Assert.Equal(("До обновления", report.Snapshot.CapturedAt), (passport.Name, passport.CapturedAt));
        Assert.DoesNotContain(passport.Limitations, l => l.StartsWith(SingleSnapshotNote, StringComparison.Ordinal));
        Assert.Null(passport.Metrics.Single(m => m.Id == "disk.e.free").Value);

        // Three samples alone are not enough: marking them RepeatedButVariable brings the
        // single-snapshot note back.
        var variable = builder.FromScanReport(report, repeated with { MeasurementReliability = MeasurementReliability.RepeatedButVariable });
        Assert.Contains(variable.Limitations, l => l.StartsWith(SingleSnapshotNote, StringComparison.Ordinal));
    }
}
