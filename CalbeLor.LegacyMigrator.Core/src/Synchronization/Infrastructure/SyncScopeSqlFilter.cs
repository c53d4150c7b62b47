/*
 * Builds a row-count query over a module's legacy header table, with caller-supplied filter text
 * appended after WHERE 1 = 1.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

/// <summary>Counts a module's legacy header rows under filter fragments that each start with " AND".</summary>
public static class SyncScopeSqlFilter
{
    /// <summary>
    /// where is inserted into the SQL text as given. An empty string counts all rows, and a filter
    /// such as " AND x = 1" needs its leading space and AND.
    /// </summary>
    public static string BuildCountSql(MigrationModule module, string where) =>
        $"SELECT COUNT_BIG(*) FROM dbo.{HeaderTable(module)} WHERE 1 = 1{where};";

    /// <summary>
    /// Any module outside the four listed throws ArgumentOutOfRangeException.
    /// </summary>
    private static string HeaderTable(MigrationModule module) => module switch
    {
        MigrationModule.ItemCodes => "ItmTbl",
        MigrationModule.SentInvoices => "SysDoc",
        MigrationModule.ReceivedInvoices => "SysDocPur",
        MigrationModule.Receipts => "SysRcp",
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };
}
