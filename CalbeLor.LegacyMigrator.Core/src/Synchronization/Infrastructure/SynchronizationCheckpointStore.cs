/*
 * Keeps one synchronization checkpoint per tenant, config and module. Every save goes to the local
 * checkpoints.json, and also to the Migration.SyncCheckpoints table when a target connection
 * string was given. Reads come from only one place: the SQL table when there is a connection
 * string, otherwise the local file. EnsureCreatedAsync creates the schema and table, and ListAsync
 * returns no rows while the table is missing. LoadAsync builds on ListAsync, and SaveAsync updates
 * the row or inserts it when none matched.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

/// <summary>
/// Checkpoints in the target's Migration.SyncCheckpoints when a connection is given, and always in the
/// local checkpoints.json too, which the parameterless store (Command Center, health) reads.
/// </summary>
public sealed class SynchronizationCheckpointStore : ISynchronizationCheckpointStore
{
    /// <summary>
    /// Name handed to SyncLocalFiles for both reads and updates, so the file and the SQL store
    /// share one key set.
    /// </summary>
    private const string FileName = "checkpoints.json";

    /// <summary>
    /// Column order here is the order ListAsync reads by index: 0 ConfigId, 1 EntityType, 2
    /// LastSuccessfulUtc, and so on to 8 RecordsFailed. TenantId is left out because the caller's
    /// tenant is written back into each row.
    /// </summary>
    private const string Columns =
        "ConfigId, EntityType, LastSuccessfulUtc, WatermarkDate, LastSourceKey, RecordsRetrieved, RecordsInserted, DuplicatesPrevented, RecordsFailed";

    /// <summary>
    /// Null selects local-only mode for every method; the parameterless constructor leaves it null.
    /// </summary>
    private readonly string? _connectionString;

    public SynchronizationCheckpointStore() { }

    /// <summary>
    /// A blank or whitespace string is stored as null, so the store behaves exactly like the
    /// parameterless one.
    /// </summary>
    public SynchronizationCheckpointStore(string targetConnectionString) =>
        _connectionString = string.IsNullOrWhiteSpace(targetConnectionString) ? null : targetConnectionString;

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        // Without a database there is nothing to create; the local file needs no setup here.
        if (_connectionString is null) return;
        // Both steps are guarded by existence checks, so running this again against an existing
        // table changes nothing. CREATE SCHEMA goes through EXEC because it must be the only
        // statement in its batch.
        const string Sql =
            "IF SCHEMA_ID('Migration') IS NULL\r\n    EXEC('CREATE SCHEMA [Migration]');\r\n" +
            "IF OBJECT_ID('Migration.SyncCheckpoints', 'U') IS NULL\r\n" +
            "CREATE TABLE Migration.SyncCheckpoints\r\n(\r\n" +
            "    TenantId            nvarchar(46)   NOT NULL,\r\n" +
            "    ConfigId            nvarchar(200)  NOT NULL,\r\n" +
            "    EntityType          nvarchar(40)   NOT NULL,\r\n" +
            "    LastSuccessfulUtc   datetimeoffset NULL,\r\n" +
            "    WatermarkDate       datetimeoffset NULL,\r\n" +
            "    LastSourceKey       nvarchar(200)  NULL,\r\n" +
            "    RecordsRetrieved    bigint         NOT NULL,\r\n" +
            "    RecordsInserted     bigint         NOT NULL,\r\n" +
            "    DuplicatesPrevented bigint         NOT NULL,\r\n" +
            "    RecordsFailed       bigint         NOT NULL,\r\n" +
            "    CONSTRAINT PK_SyncCheckpoints PRIMARY KEY (TenantId, ConfigId, EntityType)\r\n);";
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using SqlCommand command = new(Sql, connection);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Scans the whole tenant list and returns the first match on ConfigId and module. When nothing
    /// matches, it returns a fresh checkpoint with only the keys set, so callers never get null.
    /// </summary>
    public async Task<SynchronizationCheckpoint> LoadAsync(string tenantId, string configId, MigrationModule entityType, CancellationToken cancellationToken = default) =>
        (await ListAsync(tenantId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(c => c.ConfigId == configId && c.EntityType == entityType)
        ?? new SynchronizationCheckpoint { TenantId = tenantId, ConfigId = configId, EntityType = entityType };

    public async Task SaveAsync(SynchronizationCheckpoint checkpoint, CancellationToken cancellationToken = default)
    {
        // The local file is always written first, replacing the entry with the same tenant, config
        // and module or adding one. So the parameterless store sees the save even when the SQL
        // write below fails.
        await SyncLocalFiles.UpdateAsync<SynchronizationCheckpoint>(FileName, all => SyncLocalFiles.Upsert(all, checkpoint,
            c => c.TenantId == checkpoint.TenantId && c.ConfigId == checkpoint.ConfigId && c.EntityType == checkpoint.EntityType),
            cancellationToken).ConfigureAwait(false);
        if (_connectionString is null) return;

        // The update runs first, and the insert runs only when @@ROWCOUNT shows no row matched the
        // three-part key.
        const string Sql =
            "UPDATE Migration.SyncCheckpoints SET LastSuccessfulUtc = @LastSuccessfulUtc, WatermarkDate = @WatermarkDate,\r\n" +
            "    LastSourceKey = @LastSourceKey, RecordsRetrieved = @RecordsRetrieved, RecordsInserted = @RecordsInserted,\r\n" +
            "    DuplicatesPrevented = @DuplicatesPrevented, RecordsFailed = @RecordsFailed\r\n" +
            "WHERE TenantId = @TenantId AND ConfigId = @ConfigId AND EntityType = @EntityType;\r\n" +
            "IF @@ROWCOUNT = 0\r\n" +
            $"    INSERT INTO Migration.SyncCheckpoints (TenantId, {Columns})\r\n" +
            "    VALUES (@TenantId, @ConfigId, @EntityType, @LastSuccessfulUtc, @WatermarkDate, @LastSourceKey,\r\n" +
            "            @RecordsRetrieved, @RecordsInserted, @DuplicatesPrevented, @RecordsFailed);";
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using SqlCommand command = new(Sql, connection);
        SqlParameterCollection p = command.Parameters;
        p.AddWithValue("@TenantId", checkpoint.TenantId);
        p.AddWithValue("@ConfigId", checkpoint.ConfigId);
        // The module is stored by enum name, which is what ListAsync parses back with
        // Enum.TryParse.
        p.AddWithValue("@EntityType", checkpoint.EntityType.ToString());
        // Null optional values must be sent as DBNull.Value; the cast to object lets the
        // null-coalescing work across value and reference types.
        p.AddWithValue("@LastSuccessfulUtc", (object?)checkpoint.LastSuccessfulUtc ?? DBNull.Value);
        p.AddWithValue("@WatermarkDate", (object?)checkpoint.WatermarkDate ?? DBNull.Value);
        p.AddWithValue("@LastSourceKey", (object?)checkpoint.LastSourceKey ?? DBNull.Value);
        p.AddWithValue("@RecordsRetrieved", checkpoint.RecordsRetrieved);
        p.AddWithValue("@RecordsInserted", checkpoint.RecordsInserted);
        p.AddWithValue("@DuplicatesPrevented", checkpoint.DuplicatesPrevented);
        p.AddWithValue("@RecordsFailed", checkpoint.RecordsFailed);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SynchronizationCheckpoint>> ListAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        // In local mode the file is read and filtered to the tenant; rows for other tenants stay
        // in the file untouched.
        if (_connectionString is null)
        {
            return (await SyncLocalFiles.ReadAsync<SynchronizationCheckpoint>(FileName, cancellationToken).ConfigureAwait(false))
                .Where(c => c.TenantId == tenantId).ToList();
        }

        List<SynchronizationCheckpoint> list = [];
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // When the table does not exist, the IF skips the SELECT, the reader has no rows, and an
        // empty list comes back instead of an error.
        await using SqlCommand command = new(
            "IF OBJECT_ID('Migration.SyncCheckpoints', 'U') IS NOT NULL\r\n" + $"SELECT {Columns} FROM Migration.SyncCheckpoints WHERE TenantId = @TenantId;", connection);
        command.Parameters.AddWithValue("@TenantId", tenantId);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows naming a module this build does not know are left out.
            if (!Enum.TryParse(reader.GetString(1), out MigrationModule module)) continue;
            // Nullable columns are checked with IsDBNull before the typed getters; the counter
            // columns are NOT NULL and read directly.
            list.Add(new SynchronizationCheckpoint
            {
                TenantId = tenantId,
                ConfigId = reader.GetString(0),
                EntityType = module,
                LastSuccessfulUtc = reader.IsDBNull(2) ? null : reader.GetDateTimeOffset(2),
                WatermarkDate = reader.IsDBNull(3) ? null : reader.GetDateTimeOffset(3),
                LastSourceKey = reader.IsDBNull(4) ? null : reader.GetString(4),
                RecordsRetrieved = reader.GetInt64(5),
                RecordsInserted = reader.GetInt64(6),
                DuplicatesPrevented = reader.GetInt64(7),
                RecordsFailed = reader.GetInt64(8),
            });
        }

        return list;
    }
}
