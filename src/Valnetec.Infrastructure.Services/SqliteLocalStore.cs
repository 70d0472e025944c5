/*
 * Keeps scan reports, performance passports, performance experiments and string preferences in one
 * local SQLite file. Each public method hands its work to a private core method through Task.Run.
 * Every core method first awaits InitializeCoreAsync, which builds the schema under a semaphore,
 * then opens a fresh unpooled connection, runs one parameterized statement and disposes
 * everything. Each record is stored whole as JSON, with a few fields copied into columns for
 * sorting and listing. Saves are upserts keyed by the GUID text, and list methods read their
 * summaries from those columns plus the stored JSON.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using Microsoft.Data.Sqlite;

namespace Valnetec.Infrastructure.Services;

public sealed class SqliteLocalStore : ILocalStore, IPerformanceStore
{
    /// <summary>
    /// Built once in the constructor and reused unchanged by every OpenAsync call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// A one-slot semaphore, so concurrent first calls take turns running the schema script instead
    /// of racing each other.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    /// <summary>
    /// Read and written only while the gate is held, and set only after the schema transaction
    /// commits.
    /// </summary>
    private bool _initialized;
    public string DatabasePath { get; }
    public SqliteLocalStore(string? databasePath = null)
    {
        // With no argument, the file goes under LocalApplicationData in a VALNETEC folder as
        // valnetec.db. GetFullPath resolves a relative argument against the current directory at
        // construction, so a later directory change does not move the database.
        DatabasePath = System.IO.Path.GetFullPath(databasePath ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNETEC", "valnetec.db"));
        // Pooling is off, so each OpenAsync opens a real new connection and disposing it releases
        // the file. ReadWriteCreate creates the file if it is missing, and DefaultTimeout sets a
        // five second command timeout.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 }.ToString();
    }
    /// <summary>
    /// The token also goes to Task.Run, so a token cancelled before the work starts yields a
    /// cancelled task without running the core method; the other wrappers follow the same pattern.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.Run(() => InitializeCoreAsync(cancellationToken), cancellationToken);
    public Task SaveScanAsync(ScanReport report, CancellationToken cancellationToken = default) => Task.Run(() => SaveScanCoreAsync(report, cancellationToken), cancellationToken);
    public Task<IReadOnlyList<ScanSummary>> GetRecentScansAsync(int limit = 20, CancellationToken cancellationToken = default) => Task.Run(() => GetRecentScansCoreAsync(limit, cancellationToken), cancellationToken);
    public Task<ScanReport?> GetScanAsync(Guid id, CancellationToken cancellationToken = default) => Task.Run(() => GetScanCoreAsync(id, cancellationToken), cancellationToken);
    public Task<string?> GetPreferenceAsync(string key, CancellationToken cancellationToken = default) => Task.Run(() => GetPreferenceCoreAsync(key, cancellationToken), cancellationToken);
    public Task SetPreferenceAsync(string key, string? value, CancellationToken cancellationToken = default) => Task.Run(() => SetPreferenceCoreAsync(key, value, cancellationToken), cancellationToken);
    public Task SavePerformancePassportAsync(PerformancePassport passport, CancellationToken cancellationToken = default) => Task.Run(() => SavePerformancePassportCoreAsync(passport, cancellationToken), cancellationToken);
    public Task<PerformancePassport?> GetPerformancePassportAsync(Guid id, CancellationToken cancellationToken = default) => Task.Run(() => GetPerformancePassportCoreAsync(id, cancellationToken), cancellationToken);
    public Task<IReadOnlyList<PerformancePassportSummary>> GetRecentPerformancePassportsAsync(int limit = 50, CancellationToken cancellationToken = default) => Task.Run(() => GetRecentPerformancePassportsCoreAsync(limit, cancellationToken), cancellationToken);
    public Task SaveExperimentAsync(PerformanceExperiment experiment, CancellationToken cancellationToken = default) => Task.Run(() => SaveExperimentCoreAsync(experiment, cancellationToken), cancellationToken);
    public Task<PerformanceExperiment?> GetExperimentAsync(Guid id, CancellationToken cancellationToken = default) => Task.Run(() => GetExperimentCoreAsync(id, cancellationToken), cancellationToken);
    public Task<IReadOnlyList<PerformanceExperimentSummary>> GetExperimentsAsync(int limit = 50, CancellationToken cancellationToken = default) => Task.Run(() => GetExperimentsCoreAsync(limit, cancellationToken), cancellationToken);

    /// <summary>
    /// Every core method awaits this before it opens its own connection, so callers never need to
    /// call InitializeAsync first; repeated calls return at the fast-path check.
    /// </summary>
    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        await _initializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The fast path also needs the file to exist and be non-empty. If the file was deleted
            // or emptied after initialization, the schema script runs again and recreates the
            // tables.
            if (_initialized && File.Exists(DatabasePath) && new FileInfo(DatabasePath).Length > 0) return;
            // DatabasePath is already a full path, so the directory name is not null here;
            // CreateDirectory does nothing if the folder exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DatabasePath)!);
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var versionCommand = connection.CreateCommand();
            versionCommand.CommandText = "PRAGMA user_version;";
            // A new database reports 0. The scalar comes back as a 64-bit integer, which
            // Convert.ToInt32 narrows with the invariant culture.
            var version = Convert.ToInt32(await versionCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            // Versions 0 to 2 go on to the script; any higher value throws before any statement
            // runs, so the stored data is left untouched.
            if (version > 2) throw new InvalidOperationException("Локальная база создана более новой версией VALNETEC.");
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // BeginTransactionAsync returns a DbTransaction, and Microsoft.Data.Sqlite requires
            // the command to be given its SqliteTransaction explicitly while that transaction is
            // open.
            command.Transaction = (SqliteTransaction)transaction;
            // Every statement uses IF NOT EXISTS, so running the script on a database already at
            // version 2 changes nothing; on version 0 it creates all three record tables, the
            // preferences table and the indexes, then stamps version 2.
            command.CommandText = @"CREATE TABLE IF NOT EXISTS scans (
    id TEXT PRIMARY KEY NOT NULL,
    completed_at TEXT NOT NULL,
    finding_count INTEGER NOT NULL,
    confirmed_problem_count INTEGER NOT NULL,
    report_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_scans_completed_at ON scans(completed_at DESC);
CREATE TABLE IF NOT EXISTS preferences (
    key TEXT PRIMARY KEY NOT NULL,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS performance_passports (
    id TEXT PRIMARY KEY NOT NULL,
    captured_at TEXT NOT NULL,
    scenario TEXT NOT NULL,
    target_id TEXT NOT NULL,
    metric_count INTEGER NOT NULL,
    available_metric_count INTEGER NOT NULL,
    passport_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_performance_passports_captured_at ON performance_passports(captured_at DESC);
CREATE TABLE IF NOT EXISTS performance_experiments (
    id TEXT PRIMARY KEY NOT NULL,
    updated_at TEXT NOT NULL,
    scenario TEXT NOT NULL,
    status TEXT NOT NULL,
    outcome TEXT NULL,
    experiment_json TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_performance_experiments_updated_at ON performance_experiments(updated_at DESC);
PRAGMA user_version = 2;";
            // Microsoft.Data.Sqlite runs the semicolon-separated statements one after another in
            // this single command.
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // If any earlier step throws, this stays false and the next call retries the whole
            // script.
            _initialized = true;
        }
        finally { _initializationGate.Release(); }
    }

    /// <summary>
    /// Inserts a new row or overwrites every column of the row with the same id, so saving a report
    /// again replaces it rather than adding a duplicate.
    /// </summary>
    private async Task SaveScanCoreAsync(ScanReport report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO scans(id,completed_at,finding_count,confirmed_problem_count,report_json)
VALUES($id,$completed,$findings,$confirmed,$json)
ON CONFLICT(id) DO UPDATE SET completed_at=excluded.completed_at,
    finding_count=excluded.finding_count,confirmed_problem_count=excluded.confirmed_problem_count,
    report_json=excluded.report_json;";
        // The "D" format gives the lowercase hyphenated 36-character form; GetScanCoreAsync
        // formats its lookup id the same way, so the text keys match.
        command.Parameters.AddWithValue("$id", report.Id.ToString("D"));
        // Converting to UTC before the round-trip "O" format gives every row the same +00:00
        // offset and a fixed width, so text ordering in ORDER BY matches time ordering.
        command.Parameters.AddWithValue("$completed", report.CompletedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$findings", report.Findings.Count);
        // A finding counts only when it is Confirmed and its severity is not Ok. A Confirmed
        // finding with severity Ok is left out, and an unconfirmed finding is left out whatever
        // its severity.
        command.Parameters.AddWithValue("$confirmed", report.Findings.Count(f => f.Confidence == FindingConfidence.Confirmed && f.Severity != FindingSeverity.Ok));
        // The same ReportJson.Options are used for deserializing in GetScanCoreAsync, so the
        // stored text reads back with the same settings.
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(report, ReportJson.Options));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ScanSummary>> GetRecentScansCoreAsync(int limit, CancellationToken cancellationToken)
    {
        // The limit must be between 1 and 1000; anything else throws before the database is
        // touched, even before initialization.
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Sorting is on the UTC timestamp text, which the descending index on completed_at covers;
        // the report JSON is not read for this list.
        command.CommandText = "SELECT id,completed_at,finding_count,confirmed_problem_count FROM scans ORDER BY completed_at DESC LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);
        var scans = new List<ScanSummary>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) scans.Add(new ScanSummary(Guid.Parse(reader.GetString(0)), DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture), reader.GetInt32(2), reader.GetInt32(3)));
        // An empty table gives an empty list, not null.
        return scans;
    }

    /// <summary>
    /// Returns null when no row has this id. A stored document that deserializes to null also
    /// yields null here, because Deserialize's result is passed through without a check.
    /// </summary>
    private async Task<ScanReport?> GetScanCoreAsync(Guid id, CancellationToken cancellationToken)
    {
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT report_json FROM scans WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        // ExecuteScalarAsync yields null when no row matches, and the as string cast turns that
        // into the null return below.
        var json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        return json is null ? null : JsonSerializer.Deserialize<ScanReport>(json, ReportJson.Options);
    }

    private async Task SavePerformancePassportCoreAsync(PerformancePassport passport, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(passport);
        // Guid.Empty is rejected before initialization or any database work.
        if (passport.Id == Guid.Empty) throw new ArgumentException("У паспорта должен быть идентификатор.", nameof(passport));
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO performance_passports(id,captured_at,scenario,target_id,metric_count,available_metric_count,passport_json)
VALUES($id,$captured,$scenario,$target,$metrics,$available,$json)
ON CONFLICT(id) DO UPDATE SET captured_at=excluded.captured_at,scenario=excluded.scenario,
    target_id=excluded.target_id,metric_count=excluded.metric_count,
    available_metric_count=excluded.available_metric_count,passport_json=excluded.passport_json;";
        command.Parameters.AddWithValue("$id", passport.Id.ToString("D"));
        command.Parameters.AddWithValue("$captured", passport.CapturedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        // The scenario is stored as its enum name. The list method parses it back
        // case-sensitively, so a renamed enum member makes older rows fail to list.
        command.Parameters.AddWithValue("$scenario", passport.Scenario.ToString());
        // The column is NOT NULL, so a missing TargetId is stored and later listed as an empty
        // string.
        command.Parameters.AddWithValue("$target", passport.Context.TargetId ?? string.Empty);
        command.Parameters.AddWithValue("$metrics", passport.Metrics.Count);
        // Counts metrics whose Availability is Available. For example, five metrics with two
        // Available store 5 and 2.
        command.Parameters.AddWithValue("$available", passport.Metrics.Count(metric => metric.Availability == CollectorAvailability.Available));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(passport, ReportJson.Options));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<PerformancePassport?> GetPerformancePassportCoreAsync(Guid id, CancellationToken cancellationToken)
    {
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT passport_json FROM performance_passports WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        // A missing row returns null, while a row whose JSON deserializes to null throws
        // InvalidDataException.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json
            ? JsonSerializer.Deserialize<PerformancePassport>(json, ReportJson.Options) ?? throw new InvalidDataException("Не удалось прочитать сохранённый паспорт производительности.")
            : null;
    }

    private async Task<IReadOnlyList<PerformancePassportSummary>> GetRecentPerformancePassportsCoreAsync(int limit, CancellationToken cancellationToken)
    {
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The name is not stored in a column, so every listed row also deserializes its full
        // passport JSON only to read Name.
        command.CommandText = "SELECT id,captured_at,scenario,target_id,metric_count,available_metric_count,passport_json FROM performance_passports ORDER BY captured_at DESC LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);
        var passports = new List<PerformancePassportSummary>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The parse is case-sensitive. One unrecognized scenario name throws and fails the
            // whole list, not just that row.
            if (!Enum.TryParse<PerformanceScenarioKind>(reader.GetString(2), false, out var scenario)) throw new InvalidDataException("Неизвестный сценарий паспорта производительности.");
            var passport = JsonSerializer.Deserialize<PerformancePassport>(reader.GetString(6), ReportJson.Options) ?? throw new InvalidDataException("Не удалось прочитать сохранённый паспорт производительности.");
            // Every field except Name comes from the columns, not from the deserialized passport.
            passports.Add(new PerformancePassportSummary(Guid.Parse(reader.GetString(0)), DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture), passport.Name, scenario, reader.GetString(3), reader.GetInt32(4), reader.GetInt32(5)));
        }
        return passports;
    }

    private async Task SaveExperimentCoreAsync(PerformanceExperiment experiment, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(experiment);
        // Like passports, experiments must carry a non-empty id before anything is written.
        if (experiment.Id == Guid.Empty) throw new ArgumentException("У эксперимента должен быть идентификатор.", nameof(experiment));
        // Blank or whitespace-only Name or Hypothesis is rejected, so every stored experiment has
        // a name that the list method can read back.
        if (string.IsNullOrWhiteSpace(experiment.Name) || string.IsNullOrWhiteSpace(experiment.Hypothesis)) throw new ArgumentException("У эксперимента должны быть название и гипотеза.", nameof(experiment));
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO performance_experiments(id,updated_at,scenario,status,outcome,experiment_json)
VALUES($id,$updated,$scenario,$status,$outcome,$json)
ON CONFLICT(id) DO UPDATE SET updated_at=excluded.updated_at,scenario=excluded.scenario,
    status=excluded.status,outcome=excluded.outcome,experiment_json=excluded.experiment_json;";
        command.Parameters.AddWithValue("$id", experiment.Id.ToString("D"));
        // Same UTC round-trip format as the other timestamps, so ordering by updated_at text
        // follows time order.
        command.Parameters.AddWithValue("$updated", experiment.UpdatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$scenario", experiment.Scenario.ToString());
        command.Parameters.AddWithValue("$status", experiment.Status.ToString());
        // With no Evaluation the column is SQL NULL. The cast to object lets the string and
        // DBNull.Value share one type in the ?? expression.
        command.Parameters.AddWithValue("$outcome", experiment.Evaluation?.Outcome.ToString() ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(experiment, ReportJson.Options));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<PerformanceExperiment?> GetExperimentCoreAsync(Guid id, CancellationToken cancellationToken)
    {
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT experiment_json FROM performance_experiments WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        // As with passports, a missing row gives null and JSON that deserializes to null throws.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json
            ? JsonSerializer.Deserialize<PerformanceExperiment>(json, ReportJson.Options) ?? throw new InvalidDataException("Не удалось прочитать сохранённый эксперимент.")
            : null;
    }

    private async Task<IReadOnlyList<PerformanceExperimentSummary>> GetExperimentsCoreAsync(int limit, CancellationToken cancellationToken)
    {
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        await InitializeCoreAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Most recently updated experiments come first, using the descending updated_at index.
        command.CommandText = "SELECT id,updated_at,scenario,status,outcome,experiment_json FROM performance_experiments ORDER BY updated_at DESC LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);
        var experiments = new List<PerformanceExperimentSummary>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Both scenario and status must parse case-sensitively. If either fails, the whole
            // list call throws.
            if (!Enum.TryParse<PerformanceScenarioKind>(reader.GetString(2), false, out var scenario) || !Enum.TryParse<ExperimentStatus>(reader.GetString(3), false, out var status)) throw new InvalidDataException("Неизвестное состояние эксперимента производительности.");
            ExperimentOutcome? outcome = null;
            // A NULL outcome column means no evaluation was saved, and the summary keeps outcome
            // as null.
            if (!reader.IsDBNull(4))
            {
                // A non-NULL outcome must name an ExperimentOutcome member exactly, otherwise the
                // list fails.
                if (!Enum.TryParse<ExperimentOutcome>(reader.GetString(4), false, out var parsedOutcome)) throw new InvalidDataException("Неизвестный итог эксперимента производительности.");
                outcome = parsedOutcome;
            }
            // The full JSON is read only for the experiment name; the other summary fields come
            // from the columns.
            var experiment = JsonSerializer.Deserialize<PerformanceExperiment>(reader.GetString(5), ReportJson.Options) ?? throw new InvalidDataException("Не удалось прочитать сохранённый эксперимент.");
            experiments.Add(new PerformanceExperimentSummary(Guid.Parse(reader.GetString(0)), DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture), experiment.Name, scenario, status, outcome));
        }
        return experiments;
    }

    /// <summary>
    /// Returns null when the key is absent. The value column is NOT NULL, so null means only that
    /// no row has this key.
    /// </summary>
    private async Task<string?> GetPreferenceCoreAsync(string key, CancellationToken cancellationToken)
    { ArgumentException.ThrowIfNullOrWhiteSpace(key); await InitializeCoreAsync(cancellationToken).ConfigureAwait(false); await using var c = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var q = c.CreateCommand(); q.CommandText = "SELECT value FROM preferences WHERE key=$key;"; q.Parameters.AddWithValue("$key", key); return await q.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string; }
    /// <summary>
    /// A null value throws ArgumentNullException despite the nullable parameter, so this method can
    /// only insert or overwrite a value, never remove one. An existing key has its value replaced.
    /// </summary>
    private async Task SetPreferenceCoreAsync(string key, string? value, CancellationToken cancellationToken)
    { ArgumentException.ThrowIfNullOrWhiteSpace(key); ArgumentNullException.ThrowIfNull(value); await InitializeCoreAsync(cancellationToken).ConfigureAwait(false); await using var c = await OpenAsync(cancellationToken).ConfigureAwait(false); await using var q = c.CreateCommand(); q.CommandText = "INSERT INTO preferences(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value;"; q.Parameters.AddWithValue("$key", key); q.Parameters.AddWithValue("$value", value); await q.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// The caller owns the returned open connection and disposes it. If opening fails, the new
    /// connection is disposed here before the exception is rethrown.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var c = new SqliteConnection(_connectionString);
        try { await c.OpenAsync(ct).ConfigureAwait(false); return c; }
        catch { await c.DisposeAsync().ConfigureAwait(false); throw; }
    }
}
