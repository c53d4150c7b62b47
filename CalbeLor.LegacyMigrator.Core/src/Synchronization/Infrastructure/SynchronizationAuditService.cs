/*
 * Records synchronization jobs and per-record outcomes, and reads them back. SaveJobAsync upserts
 * a job into the local file, trimmed to the newest entries, then into the target table when a
 * connection is set. Listing reads either the local file or the target table, never both, so the
 * two histories are not merged. The target writes do not check that the tables exist, so
 * EnsureCreatedAsync must run first on a new target. SyncJobMaintenance separately turns jobs left
 * in an active status into failed ones.
 */
using System.Text.Json;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

/// <summary>
/// Job history and per-record audit. Jobs always go to the local jobs.json (the history shown when there
/// is no target connection) and, with a connection, to Migration.SyncJobs; record audits exist only in
/// the target (Migration.SyncRecordAudits).
/// </summary>
public sealed class SynchronizationAuditService(string? targetConnectionString) : ISynchronizationAuditService
{
    private const string FileName = "jobs.json";

    /// <summary>Local history keeps the newest jobs only.</summary>
    private const int LocalJobLimit = 500;

    /// <summary>
    /// Used by both the insert and the select, so this column order fixes the reader indexes 0 to
    /// 13 in ListJobsAsync.
    /// </summary>
    private const string JobColumns =
        "JobId, TenantId, Scope, StartedUtc, CompletedUtc, Status, ErrorMessage, RecordsDiscovered, RecordsProcessed, " +
        "RecordsInserted, RecordsUpdated, RecordsSkipped, DuplicatesPrevented, ValidationFailures";

    /// <summary>
    /// An empty or whitespace string becomes null, so each null check below means local-only mode.
    /// </summary>
    private readonly string? _connectionString = string.IsNullOrWhiteSpace(targetConnectionString) ? null : targetConnectionString;

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        if (_connectionString is null) return;
        // Creates the schema, both tables and their indexes only when missing, so it can run
        // repeatedly. The index checks look up the name across all of sys.indexes. Scope is held
        // as JSON text.
        const string Sql =
            "IF SCHEMA_ID('Migration') IS NULL\r\n    EXEC('CREATE SCHEMA [Migration]');\r\n" +
            "IF OBJECT_ID('Migration.SyncJobs', 'U') IS NULL\r\n" +
            "CREATE TABLE Migration.SyncJobs\r\n(\r\n" +
            "    JobId               uniqueidentifier NOT NULL CONSTRAINT PK_SyncJobs PRIMARY KEY,\r\n" +
            "    TenantId            nvarchar(46)     NOT NULL,\r\n" +
            "    Scope               nvarchar(max)    NOT NULL,\r\n" +
            "    StartedUtc          datetimeoffset   NOT NULL,\r\n" +
            "    CompletedUtc        datetimeoffset   NULL,\r\n" +
            "    Status              nvarchar(30)     NOT NULL,\r\n" +
            "    ErrorMessage        nvarchar(max)    NULL,\r\n" +
            "    RecordsDiscovered   bigint NOT NULL, RecordsProcessed bigint NOT NULL, RecordsInserted bigint NOT NULL,\r\n" +
            "    RecordsUpdated      bigint NOT NULL, RecordsSkipped bigint NOT NULL, DuplicatesPrevented bigint NOT NULL,\r\n" +
            "    ValidationFailures  bigint NOT NULL\r\n);\r\n" +
            "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SyncJobs_TenantId_StartedUtc')\r\n" +
            "    CREATE INDEX IX_SyncJobs_TenantId_StartedUtc ON Migration.SyncJobs (TenantId, StartedUtc DESC);\r\n" +
            "IF OBJECT_ID('Migration.SyncRecordAudits', 'U') IS NULL\r\n" +
            "CREATE TABLE Migration.SyncRecordAudits\r\n(\r\n" +
            "    Id               bigint           IDENTITY(1,1) CONSTRAINT PK_SyncRecordAudits PRIMARY KEY,\r\n" +
            "    JobId            uniqueidentifier NOT NULL,\r\n" +
            "    Entity           nvarchar(40)     NOT NULL,\r\n" +
            "    SourceIdentifier nvarchar(200)    NOT NULL,\r\n" +
            "    Operation        nvarchar(30)     NOT NULL,\r\n" +
            "    Status           nvarchar(30)     NOT NULL,\r\n" +
            "    ErrorMessage     nvarchar(max)    NULL,\r\n" +
            "    TimestampUtc     datetimeoffset   NOT NULL\r\n);\r\n" +
            "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SyncRecordAudits_JobId')\r\n" +
            "    CREATE INDEX IX_SyncRecordAudits_JobId ON Migration.SyncRecordAudits (JobId);";
        await ExecuteAsync(Sql, _ => { }, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveJobAsync(SynchronizationJob job, CancellationToken cancellationToken = default)
    {
        await SyncLocalFiles.UpdateAsync<SynchronizationJob>(FileName, all =>
        {
            // Upsert replaces the entry with the same JobId or adds the job. When the list grows
            // past the limit, RemoveRange drops entries from the front; for example, 503 entries
            // lose the first 3.
            SyncLocalFiles.Upsert(all, job, j => j.JobId == job.JobId);
            if (all.Count > LocalJobLimit) all.RemoveRange(0, all.Count - LocalJobLimit);
        }, cancellationToken).ConfigureAwait(false);
        // The local file is written first, so a failing database call still leaves the job
        // recorded locally.
        if (_connectionString is null) return;

        // Update-then-insert keeps one row per JobId, since a job is saved repeatedly as it runs.
        const string Sql =
            "UPDATE Migration.SyncJobs SET TenantId = @TenantId, Scope = @Scope, StartedUtc = @StartedUtc, CompletedUtc = @CompletedUtc,\r\n" +
            "    Status = @Status, ErrorMessage = @ErrorMessage, RecordsDiscovered = @RecordsDiscovered, RecordsProcessed = @RecordsProcessed,\r\n" +
            "    RecordsInserted = @RecordsInserted, RecordsUpdated = @RecordsUpdated, RecordsSkipped = @RecordsSkipped,\r\n" +
            "    DuplicatesPrevented = @DuplicatesPrevented, ValidationFailures = @ValidationFailures\r\n" +
            "WHERE JobId = @JobId;\r\n" +
            "IF @@ROWCOUNT = 0\r\n" +
            $"    INSERT INTO Migration.SyncJobs ({JobColumns})\r\n" +
            "    VALUES (@JobId, @TenantId, @Scope, @StartedUtc, @CompletedUtc, @Status, @ErrorMessage, @RecordsDiscovered, @RecordsProcessed,\r\n" +
            "            @RecordsInserted, @RecordsUpdated, @RecordsSkipped, @DuplicatesPrevented, @ValidationFailures);";
        // AddWithValue infers each SQL type from the .NET value; nullable values are passed as
        // DBNull when empty.
        await ExecuteAsync(Sql, p =>
        {
            p.AddWithValue("@JobId", job.JobId);
            p.AddWithValue("@TenantId", job.TenantId);
            // Serialized with default System.Text.Json options and read back the same way in
            // ListJobsAsync.
            p.AddWithValue("@Scope", JsonSerializer.Serialize(job.Scope));
            p.AddWithValue("@StartedUtc", job.StartedUtc);
            p.AddWithValue("@CompletedUtc", (object?)job.CompletedUtc ?? DBNull.Value);
            p.AddWithValue("@Status", job.Status.ToString());
            p.AddWithValue("@ErrorMessage", (object?)job.ErrorMessage ?? DBNull.Value);
            p.AddWithValue("@RecordsDiscovered", job.RecordsDiscovered);
            p.AddWithValue("@RecordsProcessed", job.RecordsProcessed);
            p.AddWithValue("@RecordsInserted", job.RecordsInserted);
            p.AddWithValue("@RecordsUpdated", job.RecordsUpdated);
            p.AddWithValue("@RecordsSkipped", job.RecordsSkipped);
            p.AddWithValue("@DuplicatesPrevented", job.DuplicatesPrevented);
            p.AddWithValue("@ValidationFailures", job.ValidationFailures);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task AppendRecordAuditAsync(SyncRecordAudit audit, CancellationToken cancellationToken = default)
    {
        // Without a connection the audit is not kept anywhere, and ListRecordAuditsAsync then
        // returns an empty list.
        if (_connectionString is null) return;
        const string Sql =
            "INSERT INTO Migration.SyncRecordAudits (JobId, Entity, SourceIdentifier, Operation, Status, ErrorMessage, TimestampUtc)\r\n" +
            "VALUES (@JobId, @Entity, @SourceIdentifier, @Operation, @Status, @ErrorMessage, @TimestampUtc);";
        await ExecuteAsync(Sql, p =>
        {
            p.AddWithValue("@JobId", audit.JobId);
            p.AddWithValue("@Entity", audit.Entity.ToString());
            p.AddWithValue("@SourceIdentifier", audit.SourceIdentifier);
            p.AddWithValue("@Operation", audit.Operation.ToString());
            p.AddWithValue("@Status", audit.Status);
            p.AddWithValue("@ErrorMessage", (object?)audit.ErrorMessage ?? DBNull.Value);
            p.AddWithValue("@TimestampUtc", audit.TimestampUtc);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SynchronizationJob>> ListJobsAsync(string tenantId, int limit = 50, CancellationToken cancellationToken = default)
    {
        if (_connectionString is null)
        {
            // Filters by tenant in memory, newest start first, and returns at most limit jobs.
            return (await SyncLocalFiles.ReadAsync<SynchronizationJob>(FileName, cancellationToken).ConfigureAwait(false))
                .Where(j => j.TenantId == tenantId).OrderByDescending(j => j.StartedUtc).Take(limit).ToList();
        }

        // If the table is missing, no SELECT runs and the result is an empty list.
        return await QueryAsync(
            "IF OBJECT_ID('Migration.SyncJobs', 'U') IS NOT NULL\r\n" +
            $"SELECT TOP (@Limit) {JobColumns} FROM Migration.SyncJobs WHERE TenantId = @TenantId ORDER BY StartedUtc DESC;",
            p => { p.AddWithValue("@Limit", limit); p.AddWithValue("@TenantId", tenantId); },
            r => new SynchronizationJob
            {
                JobId = r.GetGuid(0),
                TenantId = r.GetString(1),
                Scope = JsonSerializer.Deserialize<SyncScope>(r.GetString(2)) ?? new(),
                StartedUtc = r.GetDateTimeOffset(3),
                CompletedUtc = r.IsDBNull(4) ? null : r.GetDateTimeOffset(4),
                Status = Enum.TryParse(r.GetString(5), out SynchronizationJobStatus status) ? status : SynchronizationJobStatus.Failed,
                ErrorMessage = r.IsDBNull(6) ? null : r.GetString(6),
                RecordsDiscovered = r.GetInt64(7),
                RecordsProcessed = r.GetInt64(8),
                RecordsInserted = r.GetInt64(9),
                RecordsUpdated = r.GetInt64(10),
                RecordsSkipped = r.GetInt64(11),
                DuplicatesPrevented = r.GetInt64(12),
                ValidationFailures = r.GetInt64(13),
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SyncRecordAudit>> ListRecordAuditsAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        if (_connectionString is null) return [];
        // Rows come back in insertion order because Id is an identity column. Entity and Operation
        // use Enum.Parse, so an unknown stored name throws here, unlike Status in ListJobsAsync.
        return await QueryAsync(
            "IF OBJECT_ID('Migration.SyncRecordAudits', 'U') IS NOT NULL\r\n" +
            "SELECT Entity, SourceIdentifier, Operation, Status, ErrorMessage, TimestampUtc FROM Migration.SyncRecordAudits WHERE JobId = @JobId ORDER BY Id;",
            p => p.AddWithValue("@JobId", jobId),
            r => new SyncRecordAudit(
                jobId,
                Enum.Parse<MigrationModule>(r.GetString(0)),
                r.GetString(1),
                Enum.Parse<SyncRecordOperation>(r.GetString(2)),
                r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.GetDateTimeOffset(5)),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a fresh connection for each call, and bind adds the parameters before execution.
    /// </summary>
    private async Task ExecuteAsync(string sql, Action<SqlParameterCollection> bind, CancellationToken cancellationToken)
    {
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using SqlCommand command = new(sql, connection);
        bind(command.Parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads every row into a list before the connection is disposed, so read must not keep the
    /// reader.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Action<SqlParameterCollection> bind, Func<SqlDataReader, T> read, CancellationToken cancellationToken)
    {
        List<T> rows = [];
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using SqlCommand command = new(sql, connection);
        bind(command.Parameters);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(read(reader));
        }

        return rows;
    }
}

/// <summary>
/// Holds the rule for closing jobs that were left in an active status.
/// </summary>
public static class SyncJobMaintenance
{
    /// <summary>A job with no end state this long after it started, and not running in this process, was left behind.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// Marks a job left in an active status (the app or service stopped while it ran) as failed; true when
    /// it changed the job. Jobs running in this process are left alone; one running in the other process
    /// (app or service) is only closed once it has been active longer than <see cref="StaleAfter"/>.
    /// </summary>
    public static bool TryReconcileStale(SynchronizationJob job)
    {
        // Returns false unless all three hold: the status is one of the six active ones, this
        // process is not running the job, and it started at least six hours ago. Example: a
        // Running job started 7 hours ago, unknown to this process, is marked failed; one started
        // 2 hours ago is left alone.
        if (job.Status is not (SynchronizationJobStatus.Queued or SynchronizationJobStatus.Running or SynchronizationJobStatus.Retrieving
                or SynchronizationJobStatus.Validating or SynchronizationJobStatus.Synchronizing or SynchronizationJobStatus.Verifying)
            || SynchronizationEngine.IsRunning(job.JobId)
            || DateTimeOffset.UtcNow - job.StartedUtc < StaleAfter)
        {
            return false;
        }

        // Only the job object changes here; it stays unsaved until the caller stores it, for
        // example through SaveJobAsync.
        job.Status = SynchronizationJobStatus.Failed;
        job.ErrorMessage = "The job stopped without finishing: the application or service closed while it ran. " +
            "Records it had already written stay written; run the synchronization again to finish the rest.";
        return true;
    }
}
