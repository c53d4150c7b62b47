/*
 * Keeps the Command Center's run history in a per-user SQLite file. Every public operation goes
 * through RunAsync. RunAsync waits on a one-slot semaphore, opens a fresh connection with foreign
 * keys on, runs the bootstrap schema once per instance and then does the work. As a result,
 * operations never overlap, and the first call of any kind creates the tables. Runs are upserted
 * by id, with guards that keep an ended run ended. Module summaries, throughput samples and
 * reconciliation lines belong to a run and are removed by cascade when TrimOldRunsAsync deletes
 * old runs.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace CalbeLor.LegacyMigrator.Services.Analytics;

/// <summary>
/// Local SQLite store of migration runs, module summaries, throughput samples and reconciliation
/// lines for the Command Center. One operation runs at a time, so it may be called from any thread.
/// </summary>
public sealed class MigrationAnalyticsStore
{
    private const string RunColumns =
        "Id, StartedAtUtc, EndedAtUtc, Status, SourceSystem, SourceDatabase, TargetMode, Environment, Total, Processed, " +
        "Succeeded, Failed, Skipped, WarningCount, ErrorCount, DurationMs, HealthScore, ProfileName, CurrentModule, CurrentStage";

    private readonly string _connectionString;
    /// <summary>
    /// Serializes all access, including the one-time bootstrap. _initialized is read and written
    /// only while the gate is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;

    public MigrationAnalyticsStore(string databasePath)
    {
        // Creates the folder that holds the database file, so SQLite can create the file on first
        // open.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // Foreign keys are a per-connection setting in SQLite; the cascades need them on every one.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, ForeignKeys = true }.ToString();
    }

    /// <summary>
    /// The shared instance stores its file under the user's application data folder.
    /// </summary>
    public static MigrationAnalyticsStore Instance { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalbeLor", "LegacyMigrator", "analytics.db"));

    /// <summary>
    /// The work does nothing, so this call only opens a connection and, on first use, runs the
    /// bootstrap.
    /// </summary>
    public Task EnsureInitializedAsync() => RunAsync(_ => Task.FromResult(0));

    /// <summary>
    /// Runs are returned newest first by start time; a count of 0 returns none.
    /// </summary>
    public Task<IReadOnlyList<AnalyticsRunRecord>> ListRecentRunsAsync(int count) => RunAsync(async c =>
        (IReadOnlyList<AnalyticsRunRecord>)await ReadRunsAsync(c,
            $"SELECT {RunColumns} FROM migration_runs ORDER BY StartedAtUtc DESC LIMIT @n;", ("@n", count)));

    /// <summary>The latest finished run other than <paramref name="currentRunId"/>, or null.</summary>
    public Task<AnalyticsRunRecord?> GetPreviousCompletedRunAsync(string? currentRunId) => RunAsync(async c =>
        (await ReadRunsAsync(c,
            $"SELECT {RunColumns} FROM migration_runs WHERE EndedAtUtc IS NOT NULL AND Id <> @id ORDER BY StartedAtUtc DESC LIMIT 1;",
            ("@id", currentRunId ?? string.Empty))).FirstOrDefault());

    /// <summary>
    /// A null Module column reads back as an empty string.
    /// </summary>
    public Task<IReadOnlyList<AnalyticsThroughputSample>> GetThroughputAsync(string runId) => RunAsync(async c =>
    {
        await using var command = Command(c,
            "SELECT RunId, CapturedAtUtc, RecordsPerSecond, ProcessedCumulative, Module FROM throughput_samples " +
            "WHERE RunId = @id ORDER BY CapturedAtUtc;", ("@id", runId));
        await using var reader = await command.ExecuteReaderAsync();
        var samples = new List<AnalyticsThroughputSample>();
        while (await reader.ReadAsync())
            samples.Add(new AnalyticsThroughputSample(reader.GetString(0), ParseTime(reader.GetString(1)), reader.GetDouble(2),
                reader.GetInt64(3), reader.IsDBNull(4) ? string.Empty : reader.GetString(4)));
        // The cast makes the lambda's result IReadOnlyList, so RunAsync's T matches this method's
        // return type.
        return (IReadOnlyList<AnalyticsThroughputSample>)samples;
    });

    /// <summary>Registers a run; a run already registered is left as it is.</summary>
    public Task StartRunAsync(AnalyticsRunRecord run) => WriteRunAsync(run, "DO NOTHING");

    /// <summary>Writes every field of the run, registering it first when needed. A run recorded as ended
    /// is only updated by a record that ends it too, so a later live update cannot reopen it.</summary>
    public Task UpdateRunAsync(AnalyticsRunRecord run) => WriteRunAsync(run,
        "DO UPDATE SET " + string.Join(", ", RunColumns.Split(", ").Skip(1).Select(n => $"{n} = excluded.{n}")) +
        " WHERE migration_runs.EndedAtUtc IS NULL OR excluded.EndedAtUtc IS NOT NULL");

    /// <summary>Adds a live sample; a run recorded as ended gets none.</summary>
    public Task AddThroughputSampleAsync(AnalyticsThroughputSample sample) => ExecuteAsync(
        "INSERT INTO throughput_samples (RunId, CapturedAtUtc, RecordsPerSecond, ProcessedCumulative, Module) SELECT @r, @t, @s, @p, @m " +
        "WHERE NOT EXISTS (SELECT 1 FROM migration_runs WHERE Id = @r AND EndedAtUtc IS NOT NULL);",
        ("@r", sample.RunId), ("@t", FormatTime(sample.CapturedAtUtc)), ("@s", sample.RecordsPerSecond),
        ("@p", sample.ProcessedCumulative), ("@m", sample.Module));

    /// <summary>
    /// There is one row per run and module. A repeat call overwrites every count with the latest
    /// values rather than adding to them.
    /// </summary>
    public Task UpsertModuleAsync(AnalyticsModuleRecord m) => ExecuteAsync(
        "INSERT INTO run_modules (RunId, Module, SourceCount, TargetCount, Succeeded, Failed, Skipped, Duplicates, ValidationErrors, DurationMs) " +
        "VALUES (@r, @m, @sc, @tc, @ok, @f, @sk, @d, @v, @ms) ON CONFLICT (RunId, Module) DO UPDATE SET SourceCount = excluded.SourceCount, " +
        "TargetCount = excluded.TargetCount, Succeeded = excluded.Succeeded, Failed = excluded.Failed, Skipped = excluded.Skipped, " +
        "Duplicates = excluded.Duplicates, ValidationErrors = excluded.ValidationErrors, DurationMs = excluded.DurationMs;",
        ("@r", m.RunId), ("@m", m.Module), ("@sc", m.SourceCount), ("@tc", m.TargetCount), ("@ok", m.Succeeded), ("@f", m.Failed),
        ("@sk", m.Skipped), ("@d", m.Duplicates), ("@v", m.ValidationErrors), ("@ms", m.DurationMs));

    /// <summary>Replaces the run's reconciliation lines in one transaction.</summary>
    public Task ReplaceReconciliationAsync(string runId, IReadOnlyList<AnalyticsReconciliationLine> lines) => RunAsync(async c =>
    {
        // Because the old lines are deleted first, lines missing from the new list disappear. If
        // anything throws before the commit, disposing the uncommitted transaction rolls it back.
        await using var transaction = c.BeginTransaction();
        await using (var delete = Command(c, "DELETE FROM reconciliation_snapshots WHERE RunId = @r;", ("@r", runId)))
            await delete.ExecuteNonQueryAsync();
        foreach (var l in lines)
        {
            await using var insert = Command(c,
                "INSERT OR REPLACE INTO reconciliation_snapshots (RunId, Module, Metric, SourceValue, TargetValue, Matched, Status) " +
                "VALUES (@r, @m, @k, @s, @t, @ok, @st);",
                ("@r", runId), ("@m", l.Module), ("@k", l.Metric), ("@s", l.SourceValue), ("@t", l.TargetValue),
                ("@ok", l.Matched), ("@st", l.Status));
            await insert.ExecuteNonQueryAsync();
        }

        await transaction.CommitAsync();
        // RunAsync requires a result, so 0 is returned as a placeholder.
        return 0;
    });

    /// <summary>Keeps the newest <paramref name="keep"/> runs; the rest go with their rows (cascade).</summary>
    public Task TrimOldRunsAsync(int keep) => ExecuteAsync(
        "DELETE FROM migration_runs WHERE Id NOT IN (SELECT Id FROM migration_runs ORDER BY StartedAtUtc DESC LIMIT @n);", ("@n", keep));

    /// <summary>
    /// onConflict completes the ON CONFLICT (Id) clause: DO NOTHING for StartRunAsync, and the
    /// guarded DO UPDATE for UpdateRunAsync. An unended run binds EndedAtUtc as null, which Command
    /// turns into SQL NULL.
    /// </summary>
    private Task WriteRunAsync(AnalyticsRunRecord r, string onConflict) => ExecuteAsync(
        $"INSERT INTO migration_runs ({RunColumns}) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, " +
        $"@p13, @p14, @p15, @p16, @p17, @p18, @p19) ON CONFLICT (Id) {onConflict};",
        ("@p0", r.Id), ("@p1", FormatTime(r.StartedAtUtc)), ("@p2", r.EndedAtUtc is { } end ? FormatTime(end) : null), ("@p3", r.Status),
        ("@p4", r.SourceSystem), ("@p5", r.SourceDatabase), ("@p6", r.TargetMode), ("@p7", r.Environment), ("@p8", r.Total),
        ("@p9", r.Processed), ("@p10", r.Succeeded), ("@p11", r.Failed), ("@p12", r.Skipped), ("@p13", r.WarningCount),
        ("@p14", r.ErrorCount), ("@p15", r.DurationMs), ("@p16", r.HealthScore), ("@p17", r.ProfileName), ("@p18", r.CurrentModule),
        ("@p19", r.CurrentStage));

    /// <summary>
    /// Maps rows in RunColumns order. Null text columns become empty strings and a null EndedAtUtc
    /// stays null, while the numeric columns are read as non-null.
    /// </summary>
    private static async Task<List<AnalyticsRunRecord>> ReadRunsAsync(SqliteConnection c, string sql, params (string, object?)[] parameters)
    {
        await using var command = Command(c, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync();
        var runs = new List<AnalyticsRunRecord>();
        string Text(int i) => reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
        while (await reader.ReadAsync())
        {
            runs.Add(new AnalyticsRunRecord(reader.GetString(0), ParseTime(reader.GetString(1)),
                reader.IsDBNull(2) ? null : ParseTime(reader.GetString(2)), Text(3), Text(4), Text(5), Text(6), Text(7),
                reader.GetInt64(8), reader.GetInt64(9), reader.GetInt64(10), reader.GetInt64(11), reader.GetInt64(12),
                reader.GetInt32(13), reader.GetInt32(14), reader.GetInt64(15), reader.GetInt32(16), Text(17), Text(18), Text(19)));
        }

        return runs;
    }

    /// <summary>
    /// The affected row count goes back to RunAsync, but the public wrappers do not expose it.
    /// </summary>
    private Task ExecuteAsync(string sql, params (string, object?)[] parameters) => RunAsync(async c =>
    {
        await using var command = Command(c, sql, parameters);
        return await command.ExecuteNonQueryAsync();
    });

    /// <summary>
    /// Null values are bound as DBNull.Value so SQLite receives NULL. The caller owns and disposes
    /// the returned command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = c.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>Opens a connection under the gate, creating the schema on first use.</summary>
    private async Task<T> RunAsync<T>(Func<SqliteConnection, Task<T>> work)
    {
        // The gate is taken before the connection opens, so at most one connection to the file is
        // open through this instance at a time.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // The flag is set only after the bootstrap succeeds, so a failed bootstrap is tried
            // again on the next call.
            if (!_initialized)
            {
                await using var bootstrap = Command(connection, MigrationAnalyticsSchema.BootstrapSql);
                await bootstrap.ExecuteNonQueryAsync().ConfigureAwait(false);
                _initialized = true;
            }

            // The work runs while the gate is still held. It must therefore not call another
            // public method of this store, since that call would wait on the gate forever.
            return await work(connection).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Stored as round-trip UTC text, so text order is time order.
    private static string FormatTime(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the stored offset, so UTC text parses back as UTC.
    /// </summary>
    private static DateTimeOffset ParseTime(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
