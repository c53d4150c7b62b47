/*
 * Keeps one resume checkpoint per run in two places: a JSON file named by run id in a local folder
 * and, when a target connection string is set, a row in a target table. SaveAsync always writes
 * the file, then upserts the row. ListRecentAsync reads both and keeps the newest copy of each
 * run; DeleteAsync removes both, while PruneLocalAsync trims only the files. The upsert does not
 * check that the table exists, unlike the read and delete queries, so EnsureCreatedAsync must run
 * before the first save to a new target. Each database call opens and disposes its own connection.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Sessions;

/// <summary>
/// One checkpoint per run, kept as a local JSON file and, when a target connection is given, in
/// <c>Migration.MigrationCheckpoints</c> on the target.
/// </summary>
public sealed class MigrationCheckpointStore(string? targetConnectionString, string localDirectory)
{
    /// <summary>
    /// Enums are stored by name, and the same options are used for reading, so files written here
    /// deserialize back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Creates the Migration schema and the table only when missing, so it can run on every start.
    /// The schema goes through EXEC because CREATE SCHEMA must be the only statement in its batch.
    /// Column lengths match the parameter sizes in SaveAsync.
    /// </summary>
    private const string TableSql = """
        IF SCHEMA_ID('Migration') IS NULL
            EXEC('CREATE SCHEMA [Migration]');
        IF OBJECT_ID('Migration.MigrationCheckpoints', 'U') IS NULL
        CREATE TABLE Migration.MigrationCheckpoints
        (
            RunId                       uniqueidentifier NOT NULL CONSTRAINT PK_MigrationCheckpoints PRIMARY KEY,
            TenantId                    nvarchar(46)     NOT NULL,
            Status                      nvarchar(20)     NOT NULL,
            CurrentModule               nvarchar(40)     NULL,
            LastSuccessfulBatchSequence int              NOT NULL,
            LastSuccessfulSourceKey     nvarchar(200)    NULL,
            Phase                       nvarchar(40)     NOT NULL,
            UpdatedAt                   datetimeoffset   NOT NULL
        );
        """;

    /// <summary>
    /// The default local folder is CalbeLor\LegacyMigrator\checkpoints under the user's
    /// application-data folder.
    /// </summary>
    public MigrationCheckpointStore(string? targetConnectionString = null)
        : this(targetConnectionString, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalbeLor", "LegacyMigrator", "checkpoints"))
    {
    }

    /// <summary>
    /// A null, empty or whitespace connection string means file-only storage, and every database
    /// step is skipped.
    /// </summary>
    private bool HasTarget => !string.IsNullOrWhiteSpace(targetConnectionString);

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        if (!HasTarget) return;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new SqlCommand(TableSql, connection);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(MigrationCheckpoint checkpoint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        Directory.CreateDirectory(localDirectory);
        // Written to a temp file first, so an interrupted save never leaves half a checkpoint under the real name.
        var path = PathFor(checkpoint.RunId);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(checkpoint, SerializerOptions), cancellationToken).ConfigureAwait(false);
        // overwrite: true lets each later save of the same run replace its file.
        File.Move(path + ".tmp", path, overwrite: true);

        if (!HasTarget) return;
        // Updates the run's row and inserts one only when no row matched, so repeated saves of a
        // run keep a single row.
        const string Sql = """
            UPDATE Migration.MigrationCheckpoints
            SET    TenantId = @TenantId, Status = @Status, CurrentModule = @CurrentModule,
                   LastSuccessfulBatchSequence = @Sequence, LastSuccessfulSourceKey = @SourceKey, Phase = @Phase, UpdatedAt = @UpdatedAt
            WHERE  RunId = @RunId;
            IF @@ROWCOUNT = 0
                INSERT INTO Migration.MigrationCheckpoints
                    (RunId, TenantId, Status, CurrentModule, LastSuccessfulBatchSequence, LastSuccessfulSourceKey, Phase, UpdatedAt)
                VALUES (@RunId, @TenantId, @Status, @CurrentModule, @Sequence, @SourceKey, @Phase, @UpdatedAt);
            """;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new SqlCommand(Sql, connection);
        command.Parameters.Add("@RunId", SqlDbType.UniqueIdentifier).Value = checkpoint.RunId;
        command.Parameters.Add("@TenantId", SqlDbType.NVarChar, 46).Value = checkpoint.TenantId;
        command.Parameters.Add("@Status", SqlDbType.NVarChar, 20).Value = checkpoint.Status;
        // CurrentModule is stored as its enum name, or NULL when unset, and ListRecentAsync parses
        // it back by name.
        command.Parameters.Add("@CurrentModule", SqlDbType.NVarChar, 40).Value = (object?)checkpoint.CurrentModule?.ToString() ?? DBNull.Value;
        command.Parameters.Add("@Sequence", SqlDbType.Int).Value = checkpoint.LastSuccessfulBatchSequence;
        command.Parameters.Add("@SourceKey", SqlDbType.NVarChar, 200).Value = (object?)checkpoint.LastSuccessfulSourceKey ?? DBNull.Value;
        command.Parameters.Add("@Phase", SqlDbType.NVarChar, 40).Value = checkpoint.Phase.ToString();
        command.Parameters.Add("@UpdatedAt", SqlDbType.DateTimeOffset).Value = checkpoint.UpdatedAtUtc;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The newest <paramref name="count"/> checkpoints, local and target merged by run, newest first.</summary>
    public async Task<IReadOnlyList<MigrationCheckpoint>> ListRecentAsync(int count, CancellationToken cancellationToken = default)
    {
        // Unreadable files yield a null checkpoint and are dropped here.
        var all = ReadLocal().Select(x => x.Checkpoint).OfType<MigrationCheckpoint>().ToList();
        if (HasTarget)
        {
            // When the table is missing, RETURN ends the batch before the SELECT, so the reader
            // simply has no rows instead of raising an error.
            const string Sql = """
                IF OBJECT_ID('Migration.MigrationCheckpoints', 'U') IS NULL
                    RETURN;
                SELECT TOP (@Count) RunId, TenantId, Status, CurrentModule, LastSuccessfulBatchSequence, LastSuccessfulSourceKey, Phase, UpdatedAt
                FROM   Migration.MigrationCheckpoints
                ORDER BY UpdatedAt DESC;
                """;
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = new SqlCommand(Sql, connection);
            // A negative count becomes 0, giving TOP (0) and no rows.
            command.Parameters.Add("@Count", SqlDbType.Int).Value = Math.Max(count, 0);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                all.Add(new MigrationCheckpoint
                {
                    RunId = reader.GetGuid(0),
                    TenantId = reader.GetString(1),
                    Status = reader.GetString(2),
                    CurrentModule = !reader.IsDBNull(3) && Enum.TryParse<MigrationModule>(reader.GetString(3), out var module) ? module : null,
                    LastSuccessfulBatchSequence = reader.GetInt32(4),
                    LastSuccessfulSourceKey = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Phase = Enum.TryParse<MigrationPipelinePhase>(reader.GetString(6), out var phase) ? phase : default,
                    UpdatedAtUtc = reader.GetDateTimeOffset(7),
                });
            }
        }

        // A run saved in both places appears twice, and MaxBy keeps the copy with the later
        // UpdatedAtUtc. Example: a file for run A at 10:00 and a row for A at 10:05 leave only the
        // row. Local files are not limited before the merge, so the final Take applies count to
        // the combined list.
        return all.GroupBy(c => c.RunId)
            .Select(g => g.MaxBy(c => c.UpdatedAtUtc)!)
            .OrderByDescending(c => c.UpdatedAtUtc)
            .Take(Math.Max(count, 0))
            .ToList();
    }

    public async Task DeleteAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        // File.Delete raises no error for a missing file as long as its folder exists, so a run
        // that has no file can still be deleted from the target.
        File.Delete(PathFor(runId));
        if (!HasTarget) return;
        const string Sql = """
            IF OBJECT_ID('Migration.MigrationCheckpoints', 'U') IS NOT NULL
                DELETE FROM Migration.MigrationCheckpoints WHERE RunId = @RunId;
            """;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new SqlCommand(Sql, connection);
        command.Parameters.Add("@RunId", SqlDbType.UniqueIdentifier).Value = runId;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Deletes all but the newest <paramref name="keep"/> local files (unreadable ones count as oldest).</summary>
    public Task<int> PruneLocalAsync(int keep, CancellationToken cancellationToken = default)
    {
        var deleted = 0;
        // Newest first, with unreadable files given MinValue, then everything after the first keep
        // entries is deleted. Example: 12 readable files and keep 10 remove the two oldest. A keep
        // below 0 counts as 0, which deletes every file.
        foreach (var (path, _) in ReadLocal().OrderByDescending(x => x.Checkpoint?.UpdatedAtUtc ?? DateTimeOffset.MinValue).Skip(Math.Max(keep, 0)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Delete(path);
            deleted++;
        }

        // All deletion is done synchronously before the completed Task is returned.
        return Task.FromResult(deleted);
    }

    /// <summary>
    /// Format N gives 32 hex digits without hyphens.
    /// </summary>
    private string PathFor(Guid runId) => Path.Combine(localDirectory, runId.ToString("N") + ".json");

    private List<(string Path, MigrationCheckpoint? Checkpoint)> ReadLocal()
    {
        if (!Directory.Exists(localDirectory)) return [];
        // The *.json pattern skips leftover .tmp files from an interrupted save. A file that
        // cannot be read or is not valid JSON gives a null checkpoint instead of an exception.
        return Directory.EnumerateFiles(localDirectory, "*.json").Select(path =>
        {
            try
            {
                return (path, JsonSerializer.Deserialize<MigrationCheckpoint>(File.ReadAllText(path), SerializerOptions));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                return (path, (MigrationCheckpoint?)null);
            }
        }).ToList();
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private async Task<SqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(targetConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
