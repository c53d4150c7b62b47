using System.Globalization;
using CalbeLor.LegacyMigrator.Core.Configuration;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// The natural-key indexes the skip probe seeks on (<see cref="MigrationDestinationKeys"/>). An index counts as
/// present when the key column leads any index of the table; a missing one is created with the probe's filter.
/// </summary>
public static class DestinationKeyIndexes
{
    private const string FindSql = """
        DECLARE @id int = OBJECT_ID(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), 'U');
        SELECT CASE
                 WHEN @id IS NULL OR COL_LENGTH(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), @KeyColumn) IS NULL THEN 0
                 WHEN EXISTS (SELECT 1 FROM sys.index_columns AS ic
                              JOIN sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                              WHERE ic.object_id = @id AND ic.key_ordinal = 1 AND c.name = @KeyColumn) THEN 0
                 ELSE 1
               END;
        """;

    private const string CreateSql = """
        DECLARE @qualified nvarchar(300) = QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table);
        DECLARE @name sysname = LEFT(N'IX_' + @Table + N'_' + @KeyColumn + N'_Migration', 128);
        IF OBJECT_ID(@qualified, 'U') IS NULL OR EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(@qualified) AND name = @name)
            RETURN;
        DECLARE @sql nvarchar(max) =
            N'CREATE INDEX ' + QUOTENAME(@name) + N' ON ' + @qualified + N' (' + QUOTENAME(@KeyColumn) + N')' +
            CASE WHEN COL_LENGTH(@qualified, N'TenantId') IS NULL THEN N'' ELSE N' INCLUDE ([TenantId])' END +
            N' WHERE ' + QUOTENAME(@KeyColumn) + N' IS NOT NULL AND ' + QUOTENAME(@KeyColumn) + N' <> N''''' +
            CASE WHEN COL_LENGTH(@qualified, N'Deleted') IS NULL THEN N'' ELSE N' AND [Deleted] IS NULL' END + N';';
        EXEC sp_executesql @sql;
        """;

    public static async Task<IReadOnlyList<MigrationDestinationKeys.Lookup>> FindMissingAsync(
        string targetConnectionString, IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default)
    {
        var missing = new List<MigrationDestinationKeys.Lookup>();
        await using var connection = new SqlConnection(targetConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        foreach (var lookup in modules.Distinct().Select(MigrationDestinationKeys.ForModule).OfType<MigrationDestinationKeys.Lookup>())
        {
            await using var command = Command(FindSql, connection, lookup);
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) == 1)
                missing.Add(lookup);
        }

        return missing;
    }

    public static async Task CreateAsync(
        string targetConnectionString, IEnumerable<MigrationDestinationKeys.Lookup> missing, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(targetConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        foreach (var lookup in missing)
        {
            // Building an index over a large table can run long.
            await using var command = Command(CreateSql, connection, lookup);
            command.CommandTimeout = 0;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static SqlCommand Command(string sql, SqlConnection connection, MigrationDestinationKeys.Lookup lookup)
    {
        var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@Schema", lookup.Schema);
        command.Parameters.AddWithValue("@Table", lookup.Table);
        command.Parameters.AddWithValue("@KeyColumn", lookup.KeyColumn);
        return command;
    }
}
