/*
 * Counts data-quality problems in the legacy source tables and turns them into findings with a
 * quality percentage. ProfileAsync opens one connection and walks the selected modules in
 * dependency order. For each module it records total documents, document counts per company/branch
 * group, duplicated keys and blank item-code lines in a ModuleProfile. Build then tests the groups
 * against the settled organisation mappings, adds at most one finding per problem kind, and
 * derives the percentage from counts alone.
 */
using System.Globalization;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Discovery;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Profiling;

/// <summary>
/// AffectedCount holds the number of documents, keys or lines behind a finding, capped at
/// int.MaxValue.
/// </summary>
public sealed record DataProfileFinding(string Code, string Message, ProfileFindingSeverity Severity, int? AffectedCount = null);

public sealed record DataProfileReport(IReadOnlyList<DataProfileFinding> Findings, double DataQualityPercent)
{
    /// <summary>
    /// Counts Critical findings only; Error and Warning findings are not included.
    /// </summary>
    public int CriticalCount => Findings.Count(f => f.Severity == ProfileFindingSeverity.Critical);
}

/// <summary>What the profiler counted in one module's legacy tables.</summary>
internal sealed record ModuleProfile(
    MigrationModule Module, long Documents, IReadOnlyList<(int? Company, int? Branch, long Documents)> Organisations,
    long DuplicateKeys, long EmptyItemCodes);

/// <summary>Data-quality findings over the legacy tables of the selected modules.</summary>
public static class DataProfiler
{
    /// <summary>
    /// Runs up to four count queries per module, one after another on the same connection.
    /// CommandTimeout 0 lets them run as long as large tables need. A null profile throws before
    /// any connection is opened.
    /// </summary>
    public static async Task<DataProfileReport> ProfileAsync(
        MigrationProfile profile, string sourceConnectionString, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var modules = new List<ModuleProfile>();
        await using var connection = new SqlConnection(sourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Modules are visited in dependency order, so the finding messages list them in that
        // order.
        foreach (var module in ModuleDependencyGraph.Order(profile.Options.SelectedModules))
        {
            // t supplies the header table, its organisation columns, an optional key column and an
            // optional lines table.
            var t = ModuleTables.For(module);
            var organisations = new List<(int?, int?, long)>();
            // A table with no organisation columns adds no groups, so none of its documents can
            // count as unmapped.
            if (t.Organisation.Length > 0)
            {
                var columns = string.Join(", ", t.Organisation);
                await using var command = new SqlCommand(
                    $"SELECT {columns}, COUNT_BIG(*) FROM dbo.[{t.Source}] GROUP BY {columns};", connection) { CommandTimeout = 0 };
                // This reader is disposed when the block ends, before the scalar queries below
                // reuse the connection. SqlClient allows only one open reader per connection
                // unless multiple active result sets are enabled.
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                // Returns null for a column index past the organisation columns, so with one
                // column the branch is always null. SQL NULL also becomes null, and any numeric
                // column type is converted to int. The group count is read from the column right
                // after the last organisation column.
                int? Id(int i) => i < t.Organisation.Length && !reader.IsDBNull(i) ? Convert.ToInt32(reader.GetValue(i), CultureInfo.InvariantCulture) : null;
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    organisations.Add((Id(0), Id(1), reader.GetInt64(t.Organisation.Length)));
            }

            modules.Add(new ModuleProfile(
                module,
                await ScalarAsync(connection, $"SELECT COUNT_BIG(*) FROM dbo.[{t.Source}];", cancellationToken).ConfigureAwait(false),
                organisations,
                t.Key is null ? 0 : await ScalarAsync(connection,
                    $"SELECT COUNT_BIG(*) FROM (SELECT {t.Key} FROM dbo.[{t.Source}] WHERE ISNULL({t.Key}, '') <> '' GROUP BY {t.Key} HAVING COUNT_BIG(*) > 1) d;",
                    cancellationToken).ConfigureAwait(false),
                t.Lines is null ? 0 : await ScalarAsync(connection,
                    $"SELECT COUNT_BIG(*) FROM dbo.[{t.Lines}] WHERE LTRIM(RTRIM(ISNULL(itemCode, ''))) = '';", cancellationToken).ConfigureAwait(false)));
        }

        return Build(profile.Mappings, modules);
    }

    /// <summary>
    /// Findings from the counts. Data quality is the share of documents not touched by a finding,
    /// counting each unmapped document, duplicated key and blank item-code line once.
    /// </summary>
    internal static DataProfileReport Build(OrgMappingSet mappings, IReadOnlyList<ModuleProfile> modules)
    {
        var findings = new List<DataProfileFinding>();
        // Only settled entries count as handled, so a legacy id that is listed but not settled
        // still makes its group unmapped.
        var companies = Settled(mappings.Companies);
        var branches = Settled(mappings.Branches);
        // A group is unmapped when its company is set but not settled, or its branch is set but
        // not settled; a null id never makes a group unmapped. && binds tighter than ||, so each
        // id is tested with its own set.
        var unmapped = modules.SelectMany(m => m.Organisations)
            .Where(o => o.Company is { } c && !companies.Contains(c) || o.Branch is { } b && !branches.Contains(b))
            .ToList();
        var unmappedDocuments = unmapped.Sum(o => o.Documents);
        if (unmappedDocuments > 0)
        {
            // The message names at most ten distinct company/branch pairs, with "-" for a missing
            // id, while the count covers every unmapped document.
            findings.Add(new("UnmappedOrganisation",
                $"{unmappedDocuments:N0} document(s) belong to organisations that are neither mapped nor excluded: " +
                string.Join(", ", unmapped.Select(o => $"company {o.Company?.ToString() ?? "-"}/branch {o.Branch?.ToString() ?? "-"}").Distinct().Take(10)) + ".",
                ProfileFindingSeverity.Error, Clamp(unmappedDocuments)));
        }

        var duplicates = modules.Sum(m => m.DuplicateKeys);
        if (duplicates > 0)
        {
            findings.Add(new("DuplicateSourceKey",
                $"{duplicates:N0} source key(s) appear more than once: " + Describe(modules, m => m.DuplicateKeys) + ".",
                ProfileFindingSeverity.Warning, Clamp(duplicates)));
        }

        var emptyCodes = modules.Sum(m => m.EmptyItemCodes);
        if (emptyCodes > 0)
        {
            findings.Add(new("EmptyItemCode",
                $"{emptyCodes:N0} line(s) have a blank item code: " + Describe(modules, m => m.EmptyItemCodes) + ".",
                ProfileFindingSeverity.Warning, Clamp(emptyCodes)));
        }

        var documents = modules.Sum(m => m.Documents);
        // Example: 1,000 documents with 30 unmapped, 5 duplicated keys and 15 blank lines give 100
        // × (1 − 50/1000) = 95. Max holds the result at 0 when problems outnumber documents, and
        // zero documents give 100.
        var quality = documents == 0 ? 100 : 100 * Math.Max(0, 1 - (double)(unmappedDocuments + duplicates + emptyCodes) / documents);
        return new DataProfileReport(findings, quality);
    }

    /// <summary>
    /// Repeated legacy ids collapse into one set entry.
    /// </summary>
    private static HashSet<int> Settled(IEnumerable<OrgMappingEntry> entries) => entries.Where(e => e.IsSettled).Select(e => e.LegacyId).ToHashSet();

    /// <summary>
    /// Lists only modules with a nonzero count, for example "SentInvoices 3, Receipts 1".
    /// </summary>
    private static string Describe(IEnumerable<ModuleProfile> modules, Func<ModuleProfile, long> count) =>
        string.Join(", ", modules.Where(m => count(m) > 0).Select(m => $"{m.Module} {count(m):N0}"));

    /// <summary>
    /// Caps the value at int.MaxValue before the cast, so a huge long count cannot wrap to a
    /// negative int.
    /// </summary>
    private static int Clamp(long value) => (int)Math.Min(value, int.MaxValue);

    private static async Task<long> ScalarAsync(SqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        // COUNT_BIG returns bigint, so the boxed result unboxes directly as long. COUNT_BIG always
        // returns one row, even for an empty table.
        return (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
    }
}
