/*
 * Builds the readiness report shown before a migration run. RunAsync does the I/O: it counts
 * source documents per selected module, plus the rows already in each target header table the
 * loaded schema knows. It then passes the counts to Build. Build compares them, together with the
 * profile's mappings, against the environment's introspected schemas and lookups without touching
 * a database. Each check ends as Blocked, Warning or Passed, and only a Blocked check stops
 * CanProceed.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Discovery;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Validation;

/// <summary>The preflight checks and the source documents per selected module.</summary>
public sealed class PreflightReport(IReadOnlyList<PreflightCheck> checks, Dictionary<MigrationModule, long> sourceCounts)
{
    public IReadOnlyList<PreflightCheck> Checks { get; } = checks;
    public IReadOnlyDictionary<MigrationModule, long> SourceCounts { get; } = sourceCounts;
    /// <summary>
    /// Warnings never block: a report with any number of warnings and no blocked check can proceed.
    /// </summary>
    public bool CanProceed => BlockedCount == 0;
    public int BlockedCount => Checks.Count(c => c.Status == PreflightStatus.Blocked);
    public int WarningCount => Checks.Count(c => c.Status == PreflightStatus.Warning);
    /// <summary>
    /// This is the sum of the per-module source counts, and 0 when nothing was counted.
    /// </summary>
    public long TotalDocuments => SourceCounts.Values.Sum();
}

/// <summary>
/// Checks a loaded environment against the profile before a run. Check names are matched by
/// <c>MigrationAssistant</c> and <c>MigrationReadinessScorer</c> ("Modules", "mapping", "Branch",
/// "Target", "Reference"), so keep them when changing messages.
/// </summary>
public static class PreflightValidator
{
    public static async Task<PreflightReport> RunAsync(MigrationProfile profile, MigrationEnvironment environment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(environment);
        // Selected modules are put in dependency order first. Build repeats the same ordering from
        // the profile, so both work from one list.
        var modules = ModuleDependencyGraph.Order(profile.Options.SelectedModules);
        var sourceCounts = await SourceDiscoveryService.CountAsync(
            environment.SourceConnectionString, modules, new OrgResolver(profile.Mappings), cancellationToken).ConfigureAwait(false);

        // Rows already in the target header tables; only tables the introspection found are counted.
        var targetRows = new Dictionary<string, long>();
        await using (var connection = new SqlConnection(environment.TargetConnectionString))
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Tables missing from the introspected target schema are skipped, so the count query
            // never targets them. Build reports them under Target schema instead.
            foreach (var tables in modules.Select(ModuleTables.For).Where(t => environment.TargetSchema.Find(t.TargetSchema, t.TargetTable) is not null))
            {
                // Schema and table are bracket-quoted into the text because identifiers cannot be
                // passed as parameters.
                await using var command = new SqlCommand($"SELECT COUNT_BIG(*) FROM [{tables.TargetSchema}].[{tables.TargetTable}];", connection);
                // COUNT_BIG returns bigint, which is read back as long. The "schema.table" key is
                // the form Build expects.
                targetRows[tables.TargetSchema + "." + tables.TargetTable] =
                    (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
            }
        }

        return Build(profile, environment, sourceCounts, targetRows);
    }

    /// <summary>The checks from what was counted; <paramref name="targetRows"/> is keyed "schema.table".</summary>
    internal static PreflightReport Build(
        MigrationProfile profile, MigrationEnvironment environment, Dictionary<MigrationModule, long> sourceCounts, IReadOnlyDictionary<string, long> targetRows)
    {
        var modules = ModuleDependencyGraph.Order(profile.Options.SelectedModules);
        // Selecting no module blocks the run. Selecting documents without the item codes module
        // only warns. Otherwise the check passes and lists the modules in dependency order.
        var checks = new List<PreflightCheck>
        {
            modules.Count == 0
                ? new("Modules", PreflightStatus.Blocked, "No module is selected.")
                : !modules.Contains(MigrationModule.ItemCodes)
                    ? new("Modules", PreflightStatus.Warning, "Documents are selected without Item codes; their lines need SKitsConfigs.EGCodes to be complete already.")
                    : new("Modules", PreflightStatus.Passed, string.Join(", ", modules)),
        };

        // The target tables the selected modules write; every module resolves item codes against EGCodes, and the
        // item codes module also writes SystemCodes.
        List<string> required = modules.Count == 0 ? [] : [.. TargetLockEscalation.TablesFor(modules), "SKitsConfigs.EGCodes"];
        if (modules.Contains(MigrationModule.ItemCodes)) required.Add("SKitsConfigs.SystemCodes");
        // Each required name is split at its dot into schema and table. Any table absent from the
        // introspected target schema blocks the run and is listed by name.
        var missingTarget = required.Where(t => environment.TargetSchema.Find(t.Split('.')[0], t.Split('.')[1]) is null).ToList();
        checks.Add(Check("Target schema", missingTarget, PreflightStatus.Blocked,
            $"Missing target table(s); run the application once against this tenant database: {string.Join(", ", missingTarget)}.",
            $"{required.Count} target table(s) present."));

        // Legacy tables are looked up only in the dbo schema.
        var missingSource = modules.Select(m => ModuleTables.For(m).Source).Where(t => environment.LegacySchema.Find("dbo", t) is null).ToList();
        checks.Add(Check("Source schema", missingSource, PreflightStatus.Blocked,
            $"Missing legacy table(s): {string.Join(", ", missingSource)}.", "Legacy tables present."));

        // Only resolved, non-excluded branch mappings are checked. One whose target id is not
        // among the target's existing branch ids is listed by its legacy name, and this check only
        // warns.
        var mapped = profile.Mappings.Branches.Where(b => b.IsResolved && !b.Exclude).ToList();
        var stale = mapped.Where(b => !environment.Lookups.ExistingBranchIds.Contains(b.TargetId)).Select(b => b.LegacyName).ToList();
        checks.Add(Check("Branch mapping", stale, PreflightStatus.Warning,
            $"{stale.Count} of {mapped.Count} mapped branch(es) do not exist in this target; the mappings may come from another environment.",
            $"{mapped.Count} mapped branch(es) exist in the target."));

        // A company, branch or point of sale counts here when its mapping is not settled,
        // whichever list it comes from.
        var unsettled = profile.Mappings.Companies.Concat(profile.Mappings.Branches).Concat(profile.Mappings.PointsOfSale)
            .Where(e => !e.IsSettled).Select(e => e.LegacyName).ToList();
        checks.Add(Check("Organisation mapping", unsettled, PreflightStatus.Warning,
            $"{unsettled.Count} legacy organisation(s) are neither mapped to a target nor excluded.",
            "Every legacy organisation is mapped or excluded."));

        var unseeded = environment.Lookups.UnseededTables.ToList();
        checks.Add(Check("Target reference data", unseeded, PreflightStatus.Warning,
            $"Reference table(s) without rows; seed them first or lookups fall back to nothing: {string.Join(", ", unseeded)}.",
            "Reference tables are seeded."));

        // Any counted table holding rows warns, listed as schema.table with its count in N0 form,
        // for example 1234 as "1,234" under an English culture. The suffix says whether those rows
        // will be skipped.
        var populated = targetRows.Where(t => t.Value > 0).Select(t => $"{t.Key} ({t.Value:N0})").ToList();
        checks.Add(Check("Target content", populated, PreflightStatus.Warning,
            $"The target already holds rows: {string.Join(", ", populated)}." +
            (profile.Options.SkipAlreadyMigrated ? " Rows already present are skipped." : " Skip already migrated is off."),
            "The target tables are empty."));

        // An empty source warns rather than blocks. Otherwise the total is followed by each
        // module's own count.
        var total = sourceCounts.Values.Sum();
        checks.Add(new("Source documents", total == 0 ? PreflightStatus.Warning : PreflightStatus.Passed,
            total == 0
                ? "The selected modules hold no source documents."
                : $"{total:N0} document(s): " + string.Join(", ", sourceCounts.Select(c => $"{c.Key} {c.Value:N0}")) + "."));
        return new PreflightReport(checks, sourceCounts);
    }

    /// <summary>The failing status with its message and the offending items as details, or a pass.</summary>
    private static PreflightCheck Check(string name, List<string> failures, PreflightStatus failed, string failedMessage, string passedMessage) =>
        failures.Count > 0 ? new(name, failed, failedMessage, failures) : new(name, PreflightStatus.Passed, passedMessage);
}
