/*
 * Builds a diagnostic performance passport from a completed scan report. It reads CPU, RAM and
 * temperature metrics, then per-disk and per-GPU metrics, and uses each collector's availability
 * to decide whether a value is kept. It adds evidence entries and deduplicated limitations. When
 * no context is passed, CreateContext supplies a single-observation context whose device, driver
 * and storage fingerprints are SHA-256 hashes of sorted snapshot data.
 * PerformanceEvidenceFactFactory then turns the finished passport's metrics into evidence facts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Core.Performance;

/// <summary>Turns one complete system snapshot into a support-safe diagnostic passport.</summary>
public sealed class PerformancePassportBuilder : IPerformancePassportBuilder
{
    /// <param name="report">A completed scan report.</param>
    /// <param name="context">Optional cross-session continuity context.</param>
    /// <param name="name">Optional passport name.</param>
    /// <returns>Passport with null measurements for unavailable domains.</returns>
    public PerformancePassport FromScanReport(
        ScanReport report,
        PerformancePassportContext? context = null,
        string? name = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        SystemSnapshot snapshot = report.Snapshot;
        // A context built here always has one sample and SingleObservation reliability, so the
        // single-snapshot limitation below is always added on this path.
        PerformancePassportContext passportContext = context ?? CreateContext(report);

        var metrics = new List<PerformanceMetric>();
        // The four fixed metrics come first in a set order, so equal snapshots produce metric
        // lists in the same order.
        Add(metrics, "cpu.usage", "Загрузка CPU", PerformanceMetricKind.CpuUsagePercent,
            snapshot.CpuUsagePercent, "%", PerformanceMetricDirection.LowerIsBetter, Availability(snapshot, "cpu"), "GetSystemTimes");
        Add(metrics, "memory.usage_percent", "Использование RAM", PerformanceMetricKind.MemoryUsagePercent,
            snapshot.MemoryUsagePercent, "%", PerformanceMetricDirection.LowerIsBetter, Availability(snapshot, "ram"), "GlobalMemoryStatusEx");
        Add(metrics, "memory.available_bytes", "Доступная RAM", PerformanceMetricKind.AvailableMemoryBytes,
            snapshot.AvailableMemoryBytes, "bytes", PerformanceMetricDirection.HigherIsBetter, Availability(snapshot, "ram"), "GlobalMemoryStatusEx.ullAvailPhys");
        Add(metrics, "cpu.temperature", "Температура CPU", PerformanceMetricKind.CpuTemperatureCelsius,
            snapshot.TemperatureCelsius, "°C", PerformanceMetricDirection.LowerIsBetter, Availability(snapshot, "sensors"), "Hardware telemetry");

        // Disks are sorted by name case-insensitively, so ids and order do not depend on
        // collection order.
        foreach (DiskInfo disk in snapshot.Disks.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Example: a disk named "C:\" is lowercased to "c:\", mapped to "c--", and trimmed to
            // "c", which gives the id "disk.c.free".
            string id = "disk." + NormalizeId(disk.Name) + ".free";
            // A disk with no positive total size reports a null value instead of its FreePercent.
            Add(metrics, id, "Свободное место " + disk.Name, PerformanceMetricKind.DiskFreePercent,
                disk.TotalBytes <= 0 ? null : disk.FreePercent, "%", PerformanceMetricDirection.HigherIsBetter,
                Availability(snapshot, "disk-space"), "System.IO.DriveInfo.AvailableFreeSpace");
        }

        foreach (GpuInfo gpu in snapshot.Gpus.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            string prefix = "gpu." + NormalizeId(gpu.Name);
            // GPU usage is marked Informational rather than lower-is-better, and both GPU metrics
            // take the GPU's own Source string.
            Add(metrics, prefix + ".usage", "Загрузка GPU: " + gpu.Name, PerformanceMetricKind.GpuUsagePercent,
                gpu.UsagePercent, "%", PerformanceMetricDirection.Informational, Availability(snapshot, "gpu-load"), gpu.Source);
            Add(metrics, prefix + ".temperature", "Температура GPU: " + gpu.Name, PerformanceMetricKind.GpuTemperatureCelsius,
                gpu.TemperatureCelsius, "°C", PerformanceMetricDirection.LowerIsBetter, Availability(snapshot, "sensors"), gpu.Source);
        }

        // Report limitations are joined with one "Name: Detail" line for each collector that is
        // not Available. TrimEnd strips a dangling separator when Detail is empty, so "Sensors: "
        // becomes "Sensors". Blank lines are dropped and ordinal duplicates removed.
        var limitations = report.Limitations
            .Concat(snapshot.Capabilities
                .Where(x => x.Status != CollectorAvailability.Available)
                .Select(x => (x.Name + ": " + x.Detail).TrimEnd(':', ' ')))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // The disclaimer is skipped only when the context claims at least two samples and
        // RepeatedAndConsistent reliability.
        if (passportContext.MeasurementSampleCount < 2 ||
            passportContext.MeasurementReliability != MeasurementReliability.RepeatedAndConsistent)
        {
            limitations.Add("Это одиночный диагностический снимок: он полезен для истории состояния, но не подтверждает эффект «до / после» без повторяемого протокола, нагрузки и контекста питания.");
        }

        // These two entries are always marked Available, whatever the snapshot holds; one entry
        // per collector follows them.
        var evidence = new List<PassportEvidence>
        {
            new() { Id = "system", Title = "Система", Value = $"{snapshot.OperatingSystem} (build {snapshot.WindowsBuild})", Source = "SystemSnapshot", Availability = CollectorAvailability.Available },
            new() { Id = "device", Title = "Оборудование", Value = $"{snapshot.CpuName}; RAM {snapshot.TotalMemoryBytes}", Source = "SystemSnapshot", Availability = CollectorAvailability.Available }
        };
        evidence.AddRange(snapshot.Capabilities.Select(x => new PassportEvidence
        {
            Id = "collector." + x.Id,
            Title = x.Name,
            Value = x.Status.ToString(),
            Source = x.Id,
            Availability = x.Status,
            Detail = x.Detail
        }));

        return new PerformancePassport
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Паспорт производительности" : name.Trim(),
            CapturedAt = report.CompletedAt == default ? snapshot.CapturedAt : report.CompletedAt,
            Scenario = PerformanceScenarioKind.System,
            Context = passportContext,
            Metrics = metrics,
            Evidence = evidence,
            Limitations = limitations.Distinct(StringComparer.Ordinal).ToArray(),
            ScanId = report.Id
        };
    }

    /// <summary>Builds deterministic local continuity fingerprints from a report.</summary>
    public static PerformancePassportContext CreateContext(ScanReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        SystemSnapshot snapshot = report.Snapshot;
        // CpuCoreCount null becomes an empty element, and the GPU names are joined in sorted
        // order.
        string[] device =
        {
            snapshot.CpuName,
            snapshot.CpuCoreCount?.ToString() ?? string.Empty,
            snapshot.LogicalProcessorCount.ToString(),
            snapshot.TotalMemoryBytes.ToString(),
            string.Join("|", snapshot.Gpus.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.Name))
        };
        // Drivers are sorted by DeviceId, so the driver-set hash does not depend on enumeration
        // order.
        var drivers = report.Drivers.OrderBy(x => x.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{x.DeviceId}|{x.InfName}|{x.DriverVersion}|{x.ProviderName}").ToArray();
        // The device fingerprint needs a nonblank CPU name that differs from the placeholder text
        // and nonzero total memory; otherwise it stays empty.
        bool hasDevice = !string.IsNullOrWhiteSpace(snapshot.CpuName) &&
            !string.Equals(snapshot.CpuName, "Не определено", StringComparison.OrdinalIgnoreCase) &&
            snapshot.TotalMemoryBytes != 0;
        // Only a strictly Available collector counts here; a missing collector resolves to Partial
        // and leaves the fingerprint empty.
        bool hasDrivers = CollectorAvailable(snapshot, "drivers") && report.Drivers.Count > 0;
        bool hasStorage = CollectorAvailable(snapshot, "disk-space") && snapshot.Disks.Count > 0;
        // The placeholder operating-system text is stored as empty rather than copied into the
        // context.
        string operatingSystem = string.Equals(snapshot.OperatingSystem, "Не определено", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : snapshot.OperatingSystem;
        return new PerformancePassportContext
        {
            DeviceFingerprint = hasDevice ? Fingerprint(device) : string.Empty,
            OperatingSystem = operatingSystem,
            WindowsBuild = snapshot.WindowsBuild <= 0 ? null : snapshot.WindowsBuild,
            MeasurementSampleCount = 1,
            MeasurementReliability = MeasurementReliability.SingleObservation,
            DriverSetFingerprint = hasDrivers ? Fingerprint(drivers) : string.Empty,
            ConfigurationFingerprint = hasStorage
                ? Fingerprint(snapshot.Disks.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => $"{x.Name}|{x.FileSystem}|{x.TotalBytes}|{x.IsSystem}"))
                : string.Empty
        };
    }

    /// <summary>
    /// Unavailable metrics keep their row with a null Value and an explanatory Detail, while
    /// Partial metrics keep their value.
    /// </summary>
    private static void Add(List<PerformanceMetric> metrics, string id, string name, PerformanceMetricKind kind, double? value, string unit, PerformanceMetricDirection direction, CollectorAvailability availability, string source) => metrics.Add(new PerformanceMetric
    {
        Id = id,
        Name = name,
        Kind = kind,
        Value = availability == CollectorAvailability.Unavailable ? null : value,
        Unit = unit,
        Direction = direction,
        Availability = availability,
        Source = source,
        Detail = availability == CollectorAvailability.Unavailable ? "Источник недоступен; значение не используется." : ""
    });

    /// <summary>
    /// The first capability whose Id matches case-insensitively decides the status. A collector
    /// absent from the snapshot counts as Partial, not Unavailable, so its metrics keep their
    /// values.
    /// </summary>
    private static CollectorAvailability Availability(SystemSnapshot snapshot, string id) =>
        snapshot.Capabilities.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.Status
            ?? CollectorAvailability.Partial;

    private static bool CollectorAvailable(SystemSnapshot snapshot, string id) =>
        Availability(snapshot, id) == CollectorAvailability.Available;

    private static string NormalizeId(string value)
    {
        // Every character that is not a letter or digit becomes '-', interior runs are kept, and
        // only the ends are trimmed. For example, "NVIDIA GeForce RTX" becomes
        // "nvidia-geforce-rtx".
        char[] chars = value.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        return new string(chars).Trim('-');
    }

    private static string Fingerprint(IEnumerable<string> values)
    {
        // Values are joined with newlines, encoded as UTF-8 and hashed with SHA-256. The result is
        // 64 uppercase hex characters, so the same ordered inputs always give the same
        // fingerprint.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", values));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
}

/// <summary>
/// Bridges passports to the assessment engine by turning each metric into an evidence fact.
/// </summary>
public static class PerformanceEvidenceFactFactory
{
    /// <summary>
    /// Exposes source-backed passport values to the existing symptom/impact assessment engine.
    /// </summary>
    public static IReadOnlyList<EvidenceFact> FromPassport(PerformancePassport passport)
    {
        // A null passport throws before any metric is read.
        ArgumentNullException.ThrowIfNull(passport);
        // One fact is made per metric in metric order. Null values stay null, and every fact
        // shares the passport's CapturedAt.
        return passport.Metrics.Select(metric => new EvidenceFact
        {
            Key = metric.Id,
            NumericValue = metric.Value,
            Unit = metric.Unit,
            Source = metric.Source,
            Availability = metric.Availability,
            CapturedAt = passport.CapturedAt,
            Detail = metric.Detail
        }).ToArray();
    }
}
