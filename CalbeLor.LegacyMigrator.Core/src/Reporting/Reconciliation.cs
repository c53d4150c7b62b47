using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Discovery;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Reporting;

/// <summary>
/// Counts and totals each module's header rows in the legacy database (organisations excluded in
/// the profile left out) and the run's tenant's rows in the target: a "Documents" line per module and
/// a "Total" line where both sides have the amount column. Item codes count distinct trimmed codes
/// against the EG codes that are not <c>[AUTO]</c> placeholders.
/// </summary>
public static class Reconciliation
{
    public static async Task<ReconciliationReport> RunAsync(
        MigrationProfile profile, MigrationEnvironment environment, IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(environment);
        var organisations = new OrgResolver(profile.Mappings);
        var lines = new List<ReconciliationLine>();
        await using var source = new SqlConnection(environment.SourceConnectionString);
        await using var target = new SqlConnection(environment.TargetConnectionString);
        await source.OpenAsync(cancellationToken).ConfigureAwait(false);
        await target.OpenAsync(cancellationToken).ConfigureAwait(false);
        foreach (var module in ModuleDependencyGraph.Order(modules))
        {
            var t = ModuleTables.For(module);
            var totals = t.SourceTotal is not null && t.TargetTotal is not null
                && environment.LegacySchema.Find("dbo", t.Source)?.Has(t.SourceTotal) == true
                && environment.TargetSchema.Find(t.TargetSchema, t.TargetTable)?.Has(t.TargetTotal) == true;
            var filter = t.Organisation.Length == 0 ? string.Empty : OrgExclusionSqlFilter.BuildWhereClause(module, organisations);
            // The item codes module writes one EG code per distinct trimmed code; document modules add [AUTO] placeholders.
            var items = module == MigrationModule.ItemCodes;
            // A tenant without its own database shares the registry database's tables, so only the run's tenant counts.
            var tenant = environment.TargetSchema.Find(t.TargetSchema, t.TargetTable)?.Has("TenantId") == true ? " AND [TenantId] = @TenantId" : string.Empty;
            var (sourceCount, sourceTotal) = await MeasureAsync(source, $"dbo.[{t.Source}]", items ? "COUNT_BIG(DISTINCT LTRIM(RTRIM([itemCode])))" : "COUNT_BIG(*)",
                totals ? t.SourceTotal : null, (items ? " AND LTRIM(RTRIM([itemCode])) <> N''" : string.Empty) + filter, environment.TenantId, cancellationToken).ConfigureAwait(false);
            var (targetCount, targetTotal) = await MeasureAsync(target, $"[{t.TargetSchema}].[{t.TargetTable}]", "COUNT_BIG(*)", totals ? t.TargetTotal : null,
                (items ? " AND [ItemCode] NOT LIKE N'[[]AUTO]%'" : string.Empty) + tenant, environment.TenantId, cancellationToken).ConfigureAwait(false);
            lines.Add(new ReconciliationLine(module, "Documents", sourceCount, targetCount));
            if (totals)
                lines.Add(new ReconciliationLine(module, "Total", sourceTotal, targetTotal));
        }

        return new ReconciliationReport(lines);
    }

    private static async Task<(decimal Count, decimal Total)> MeasureAsync(
        SqlConnection connection, string table, string count, string? totalColumn, string where, string tenantId, CancellationToken cancellationToken)
    {
        var total = totalColumn is null ? "CAST(0 AS decimal(38, 5))" : $"ISNULL(SUM(CAST([{totalColumn}] AS decimal(38, 5))), 0)";
        await using var command = new SqlCommand($"SELECT {count}, {total} FROM {table} WHERE 1 = 1{where};", connection) { CommandTimeout = 0 };
        command.Parameters.Add("@TenantId", System.Data.SqlDbType.NVarChar, 64).Value = tenantId ?? string.Empty;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        return (reader.GetInt64(0), reader.GetDecimal(1));
    }
}
