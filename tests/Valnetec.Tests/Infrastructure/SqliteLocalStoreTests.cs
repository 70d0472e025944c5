using System.Text.Json;
using Microsoft.Data.Sqlite;
using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

public sealed class SqliteLocalStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valnetec-store-").FullName;
    private string DatabasePath => Path.Combine(_folder, "data", "valnetec.db");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task ScanIsSavedReadBackAndListedNewestFirst()
    {
        var store = new SqliteLocalStore(DatabasePath);
        var older = new ScanReport { CompletedAt = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.FromHours(3)) };
        var scan = new ScanReport
        {
            StartedAt = new DateTimeOffset(2025, 3, 2, 10, 0, 0, TimeSpan.FromHours(3)),
            CompletedAt = new DateTimeOffset(2025, 3, 2, 10, 1, 30, TimeSpan.FromHours(3)),
            Snapshot = new SystemSnapshot
            {
                OperatingSystem = "Windows 11",
                Disks = [new DiskInfo { Name = @"C:\", TotalBytes = 100, FreeBytes = 5 }],
                Capabilities = [new CollectorStatus("disk-space", "Место на дисках", CollectorAvailability.Degraded, "")]
            },
            Findings =
            [
                new Finding { Id = "DISK-SPACE-001", Severity = FindingSeverity.Critical, Confidence = FindingConfidence.Confirmed, Evidence = [new EvidenceItem("Свободно", "5 %", "WMI")] },
                new Finding { Id = "OK-001", Severity = FindingSeverity.Ok, Confidence = FindingConfidence.Confirmed },
                new Finding { Id = "STARTUP-001", Severity = FindingSeverity.Warning, Confidence = FindingConfidence.Probable }
            ],
            StartupEntries = [new StartupEntry { Name = "Updater", IsEnabled = null }],
            Drivers = [new DriverEntry { DeviceId = @"PCI\VEN_10DE", DriverDate = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero), IsSigned = true }],
            Limitations = ["Без прав администратора"]
        };
        await store.SaveScanAsync(scan);
        await store.SaveScanAsync(older);

        var read = await store.GetScanAsync(scan.Id);
        Assert.NotNull(read);
        Assert.Equal(JsonSerializer.Serialize(scan), JsonSerializer.Serialize(read));
        Assert.Equal(scan.CompletedAt.Offset, read.CompletedAt.Offset);
        Assert.Null(await store.GetScanAsync(Guid.NewGuid()));
        // Stored JSON names enums and leaves out computed members.
        var stored = await ScalarAsync("SELECT report_json FROM scans WHERE id=$id;", scan.Id.ToString("D"));
        Assert.Contains("\"Severity\":\"Critical\"", stored);
        Assert.DoesNotContain("FreePercent", stored);

        var recent = await store.GetRecentScansAsync(10);
        Assert.Equal([scan.Id, older.Id], recent.Select(s => s.Id));
        Assert.Equal((3, 1), (recent[0].FindingCount, recent[0].ConfirmedProblemCount));
        Assert.Equal(scan.CompletedAt, recent[0].CompletedAt);
        Assert.Single(await store.GetRecentScansAsync(1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.GetRecentScansAsync(0));
    }

    [Fact]
    public async Task PreferencesAreStoredAndReplaced()
    {
        var store = new SqliteLocalStore(DatabasePath);
        Assert.Null(await store.GetPreferenceAsync("ui.language"));
        await store.SetPreferenceAsync("ui.language", "ru");
        await store.SetPreferenceAsync("ui.language", "en");
        Assert.Equal("en", await new SqliteLocalStore(DatabasePath).GetPreferenceAsync("ui.language"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => store.SetPreferenceAsync("ui.language", null));
    }

    [Fact]
    public async Task PassportsAndExperimentsAreSavedReadAndListed()
    {
        var store = new SqliteLocalStore(DatabasePath);
        var passport = new PerformancePassport
        {
            Name = "До изменений",
            Scenario = PerformanceScenarioKind.Game,
            CapturedAt = new DateTimeOffset(2025, 4, 1, 18, 0, 0, TimeSpan.FromHours(5)),
            Context = new PerformancePassportContext { TargetId = "game.exe", MeasurementReliability = MeasurementReliability.SingleObservation },
            Metrics =
            [
                new PerformanceMetric { Id = "fps", Kind = PerformanceMetricKind.AverageFps, Value = 143.5, Availability = CollectorAvailability.Available, Direction = PerformanceMetricDirection.HigherIsBetter },
                new PerformanceMetric { Id = "gpu-temp", Kind = PerformanceMetricKind.GpuTemperatureCelsius, Availability = CollectorAvailability.Unavailable }
            ],
            Evidence = [new PassportEvidence { Id = "e1", Availability = CollectorAvailability.Limited }],
            ScanId = Guid.NewGuid()
        };
        var untargeted = new PerformancePassport { Name = "Система", CapturedAt = passport.CapturedAt.AddDays(-1) };
        await store.SavePerformancePassportAsync(passport);
        await store.SavePerformancePassportAsync(untargeted);

        Assert.Equal(JsonSerializer.Serialize(passport), JsonSerializer.Serialize(await store.GetPerformancePassportAsync(passport.Id)));
        var passports = await store.GetRecentPerformancePassportsAsync();
        Assert.Equal(new PerformancePassportSummary(passport.Id, passport.CapturedAt, "До изменений", PerformanceScenarioKind.Game, "game.exe", 2, 1), passports[0]);
        Assert.Equal("", passports[1].TargetId);

        var evaluated = new PerformanceExperiment
        {
            Name = "Отключить оверлей",
            Hypothesis = "1% low вырастет",
            Scenario = PerformanceScenarioKind.Game,
            Status = ExperimentStatus.Evaluated,
            UpdatedAt = new DateTimeOffset(2025, 4, 2, 0, 0, 0, TimeSpan.Zero),
            BaselinePassportId = passport.Id,
            Changes = [new ExperimentChange { Id = "c1", Title = "Оверлей выключен" }],
            AllowedContextDifferences = [ComparisonDimension.DriverSet],
            Evaluation = new ExperimentEvaluation
            {
                Outcome = ExperimentOutcome.Supported,
                Comparison = new PerformanceComparison { Disposition = PerformanceComparisonDisposition.Comparable, Metrics = [new PerformanceMetricComparison { MetricId = "fps", Before = 120, After = 143.5, Verdict = MetricComparisonVerdict.Improved }] }
            }
        };
        var draft = new PerformanceExperiment { Name = "Черновик", Hypothesis = "Проверить", UpdatedAt = evaluated.UpdatedAt.AddHours(1) };
        await store.SaveExperimentAsync(evaluated);
        await store.SaveExperimentAsync(draft);

        Assert.Equal(JsonSerializer.Serialize(evaluated), JsonSerializer.Serialize(await store.GetExperimentAsync(evaluated.Id)));
        Assert.Null(await store.GetExperimentAsync(Guid.NewGuid()));
        var experiments = await store.GetExperimentsAsync();
        Assert.Equal(new PerformanceExperimentSummary(draft.Id, draft.UpdatedAt, "Черновик", PerformanceScenarioKind.System, ExperimentStatus.Draft, null), experiments[0]);
        Assert.Equal((ExperimentStatus.Evaluated, ExperimentOutcome.Supported), (experiments[1].Status, experiments[1].Outcome));
    }

    [Fact]
    public async Task DatabaseOfANewerSchemaIsRefused()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await ScalarAsync("PRAGMA user_version = 3;", "");

        var store = new SqliteLocalStore(DatabasePath);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetPreferenceAsync("ui.language"));
    }

    private async Task<string> ScalarAsync(string sql, string id)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString());
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        return (await command.ExecuteScalarAsync()) as string ?? "";
    }
}
