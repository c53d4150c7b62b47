using CalbeLor.LegacyMigrator.Core.Configuration;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Refreshes the statistics of the target tables of the selected modules, so that
/// later statements are optimised against the data the batch has just written.
/// </summary>
public static class TargetStatistics
{
    /// <summary>
    /// Uses one connection for all tables and goes through them in the same order as the lock
    /// escalation list.
    /// </summary>
    public static async Task<int> UpdateAsync(string connectionString, IEnumerable<MigrationModule> modules, CancellationToken ct)
    {
        var refreshed = 0;
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        foreach (var table in TargetLockEscalation.TablesFor(modules))
        {
            // A limit of 2 splits at the first dot only, which gives the schema and the table
            // name.
            var parts = table.Split('.', 2);
            await using var command = conn.CreateCommand();

            // No command timeout.
            command.CommandTimeout = 0;

            // Tables that do not exist in the target are skipped and return no row, so they are not
            // counted.
            command.CommandText = $"IF OBJECT_ID(N'[{parts[0]}].[{parts[1]}]', N'U') IS NOT NULL BEGIN UPDATE STATISTICS [{parts[0]}].[{parts[1]}]; SELECT 1; END";

            // UPDATE STATISTICS on a large table that was just loaded can run long, and a timeout
            // of 0 lets it run to completion.
            if (await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null) refreshed++;
        }

        return refreshed;
    }

    /// <summary>
    /// The statements the batch runs, for Script-mode review — built from the same
    /// table list the batch uses.
    /// </summary>
    public static string Script(IEnumerable<MigrationModule> modules) =>
        string.Join(Environment.NewLine, TargetLockEscalation.TablesFor(modules)
            .Select(t => $"UPDATE STATISTICS [{t.Split('.', 2)[0]}].[{t.Split('.', 2)[1]}];"));
}
