using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Discovery;

/// <summary>Header row counts of the selected modules in the legacy database.</summary>
public sealed record SourceDiscoveryReport(IReadOnlyDictionary<MigrationModule, long> ModuleDocumentCounts);

public static class SourceDiscoveryService
{
    public static async Task<SourceDiscoveryReport> DiscoverAsync(
        string sourceConnectionString, IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default) =>
        new(await CountAsync(sourceConnectionString, modules, null, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Header rows per module; a missing legacy table counts 0. With <paramref name="organisations"/>,
    /// excluded organisations are left out the way the migrators' header queries leave them out.
    /// </summary>
    internal static async Task<Dictionary<MigrationModule, long>> CountAsync(
        string connectionString, IEnumerable<MigrationModule> modules, OrgResolver? organisations, CancellationToken cancellationToken)
    {
        var counts = new Dictionary<MigrationModule, long>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        foreach (var module in modules.Distinct())
        {
            var tables = ModuleTables.For(module);
            var filter = organisations is null || tables.Organisation.Length == 0
                ? string.Empty
                : OrgExclusionSqlFilter.BuildWhereClause(module, organisations);
            await using var command = new SqlCommand(
                $"IF OBJECT_ID(@table, 'U') IS NULL SELECT CAST(0 AS bigint); ELSE SELECT COUNT_BIG(*) FROM dbo.[{tables.Source}] WHERE 1 = 1{filter};",
                connection) { CommandTimeout = 0 };
            command.Parameters.AddWithValue("@table", "dbo." + tables.Source);
            counts[module] = (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
        }

        return counts;
    }
}

/// <summary>
/// Where each module lives: the legacy header table with its source key, organisation columns, line
/// table and total column, and the target header table with its total column.
/// </summary>
internal sealed record ModuleTables(
    string Source, string? Key, string[] Organisation, string? Lines, string? SourceTotal,
    string TargetSchema, string TargetTable, string? TargetTotal)
{
    public static ModuleTables For(MigrationModule module) => module switch
    {
        MigrationModule.ItemCodes => new("ItmTbl", null, ["ComID"], null, null, "SKitsConfigs", "EGCodes", null),
        MigrationModule.SentInvoices => new("SysDoc", "uuid", ["ComID", "BrnID"], "SysDocTrn", "totalAmount", "EInvoices", "Invoices", "TotalAmount"),
        MigrationModule.ReceivedInvoices => new("SysDocPur", "uuid", ["ComID"], "SysDocPurTrn", "total", "EReceivedInvoices", "ReceivedInvoices", "Total"),
        MigrationModule.Receipts => new("SysRcp", "receiptNumber", ["ComID", "BrnID"], "SysRcpTrn", "totalAmount", "EReceipts", "Receipts", "TotalAmount"),
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };
}
