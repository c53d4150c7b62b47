/*
 * Builds a ranked list of migration recommendations from whatever the caller supplies: preflight
 * checks, data-profile findings, discovery counts, saved settings, the pipeline phase, a
 * checkpoint flag and throughput telemetry. Each block of rules runs only when its inputs are
 * non-null, and each rule appends records to one list in a fixed order. That list is then
 * deduplicated by code, keeping the first record added for each code. It is sorted, and any record
 * without a Why gets one from RecommendationExplainer.Explain. Nothing here changes the settings
 * it reads.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Discovery;
using CalbeLor.LegacyMigrator.Core.Observability;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Profiling;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Assistant;

/// <summary>
/// Local rule engine that turns preflight, profiling, settings, and telemetry into actionable guidance.
/// </summary>
public static class MigrationAssistant
{
    /// <summary>
    /// Any input may be null, and a null input only skips the rules that need it. With every input
    /// null and the phase left at Created, the result is the single Healthy record.
    /// </summary>
    public static IReadOnlyList<MigrationRecommendation> Build(
        PreflightReport? preflight,
        DataProfileReport? dataProfile,
        SourceDiscoveryReport? discovery,
        MigrationPipelinePhase currentPhase = MigrationPipelinePhase.Created,
        MigrationProfile? settings = null,
        bool hasResumableCheckpoint = false,
        ThroughputSnapshot? telemetry = null)
    {
        // The order of appends matters because the final grouping keeps the first record per code.
        // An earlier rule therefore wins over a later one that uses the same code.
        var items = new List<MigrationRecommendation>();

        if (preflight is not null)
        {
            // Each blocked check yields a PreflightBlocked record titled with the check name.
            // Because they all share one code, only the first blocked check survives the final
            // grouping.
            foreach (var blocked in preflight.Checks.Where(c => c.Status == PreflightStatus.Blocked))
            {
                items.Add(new MigrationRecommendation(
                    "PreflightBlocked",
                    RecommendationSeverity.Critical,
                    blocked.Name,
                    blocked.Message,
                    "Resolve this blocking preflight check, then re-run preflight.",
                    RequiresApproval: true));
            }

            // Warnings are matched by a case-insensitive substring of the name. For example, a
            // check named "Target branches" fires this rule, and because its name also contains
            // "Target" it can fire the table-lock rule below.
            foreach (var warning in preflight.Checks.Where(c =>
                         c.Status == PreflightStatus.Warning &&
                         c.Name.Contains("Branch", StringComparison.OrdinalIgnoreCase)))
            {
                items.Add(new MigrationRecommendation(
                    "RemapBranches",
                    RecommendationSeverity.Warning,
                    "Branch mappings may target the wrong environment",
                    warning.Message,
                    "On Mapping, reload target organisations from the same environment this run writes to, rematch branches, and save.",
                    RequiresApproval: true));
            }

            // This adds at most one record, however many Modules warnings exist.
            if (preflight.Checks.Any(c =>
                    c.Name.Contains("Modules", StringComparison.OrdinalIgnoreCase) &&
                    c.Status == PreflightStatus.Warning))
            {
                items.Add(new MigrationRecommendation(
                    "IncludeItemCodes",
                    RecommendationSeverity.Warning,
                    "Documents selected without item codes",
                    "Invoice/receipt lines need EGCodeId. Running documents alone only works if the catalogue is already populated.",
                    "Include the Item codes module, or confirm SKitsConfigs.EGCodes is already complete.",
                    RequiresApproval: true));
            }

            // Comparing with true makes a null settings count as lock off, so this rule needs both
            // preflight and settings.
            if (settings?.Options.UseTableLock == true)
            {
                var targetWarning = preflight.Checks.Any(c =>
                    c.Status == PreflightStatus.Warning &&
                    c.Name.Contains("Target", StringComparison.OrdinalIgnoreCase));

                if (targetWarning)
                {
                    items.Add(new MigrationRecommendation(
                        "TableLockOnPopulatedTarget",
                        RecommendationSeverity.Critical,
                        "Table lock on a populated target",
                        "UseTableLock is enabled and the target already has content warnings.",
                        "Disable Use table lock on Options unless you intentionally need exclusive locks.",
                        RequiresApproval: true));
                }
            }
        }

        if (dataProfile is not null)
        {
            // Info-level findings are ignored; only Warning and above become recommendations, and
            // all but duplicate source keys, which need no action to run, are marked blocking.
            foreach (var finding in dataProfile.Findings.Where(f => f.Severity >= ProfileFindingSeverity.Warning))
            {
                // Known codes get fixed titles and actions. Any other code falls to the default
                // arm, which uses the code as the title and maps Error-or-higher findings to
                // Critical and Warning findings to Warning.
                items.Add(finding.Code switch
                {
                    "UnmappedOrganisation" => new MigrationRecommendation(
                        finding.Code,
                        RecommendationSeverity.Critical,
                        "Unmapped organisations",
                        finding.Message,
                        "Map every legacy company/branch/POS used by the source data before production.",
                        RequiresApproval: true),
                    "DuplicateSourceKey" => new MigrationRecommendation(
                        finding.Code,
                        RecommendationSeverity.Warning,
                        "Duplicate source keys",
                        finding.Message,
                        "No action required to run: one row per key migrates. Review the DuplicateKey "
                        + "warnings in the run report to confirm the kept submissions.",
                        RequiresApproval: false),
                    "EmptyItemCode" => new MigrationRecommendation(
                        finding.Code,
                        RecommendationSeverity.Warning,
                        "Empty item codes",
                        finding.Message,
                        "Fill or exclude blank ItemCode rows, or rely on placeholder policy with care.",
                        RequiresApproval: true),
                    _ => new MigrationRecommendation(
                        finding.Code,
                        finding.Severity >= ProfileFindingSeverity.Error ? RecommendationSeverity.Critical : RecommendationSeverity.Warning,
                        finding.Code,
                        finding.Message,
                        "Review the profiling finding and fix source data or mappings.",
                        RequiresApproval: true),
                });
            }
        }

        if (settings is not null)
        {
            // Unsettled entries are summed across the three mapping lists; for example, 2
            // companies and 1 POS unsettled give "3 company/branch/POS row(s)". This code differs
            // from the profiling code UnmappedOrganisation, so both records can appear.
            var unsettled = CountUnsettled(settings.Mappings.Companies) +
                            CountUnsettled(settings.Mappings.Branches) +
                            CountUnsettled(settings.Mappings.PointsOfSale);
            if (unsettled > 0)
            {
                items.Add(new MigrationRecommendation(
                    "UnmappedOrganisations",
                    RecommendationSeverity.Critical,
                    "Organisation mappings incomplete",
                    $"{unsettled} company/branch/POS row(s) are neither mapped to a target nor excluded.",
                    "Finish Mapping: pick a target for every legacy organisation, or tick Skip for the ones this tenant does not own.",
                    RequiresApproval: true));
            }

            // This is checked only in secure API mode, and a key that is only whitespace counts as
            // missing.
            if (settings.Api.UseSecureApi && string.IsNullOrWhiteSpace(settings.Api.ApiKey))
            {
                items.Add(new MigrationRecommendation(
                    "ApiKeyMissing",
                    RecommendationSeverity.Critical,
                    "Migration API key missing",
                    "Secure Migration API is selected but no API key is set.",
                    "Paste a key on Connections and Handshake before preflight.",
                    RequiresApproval: true));
            }

            // This also needs discovery. The threshold is strict, so 1000 documents in total do
            // not trigger it but 1001 do.
            if (settings.Options.MaxRetries == 0 && discovery is not null && discovery.ModuleDocumentCounts.Values.Sum() > 1000)
            {
                items.Add(new MigrationRecommendation(
                    "RetriesDisabled",
                    RecommendationSeverity.Warning,
                    "Retries disabled on a large source",
                    "MaxRetries is 0 while discovery reports a large document volume.",
                    "Raise Max retries on Options (e.g. 3) so transient SQL/network faults do not fail the run.",
                    RequiresApproval: true));
            }

            // Which flag decides production depends on the connection mode: the secure API's
            // TargetEnvironment, otherwise the direct target's IsProductionTarget.
            var productionTarget = settings.Api.UseSecureApi
                ? settings.Api.TargetEnvironment == MigrationClientEnvironment.Production
                : settings.Target.IsProductionTarget;

            // This fires only in the phases before start, Ready or AwaitingConfirmation. It is not
            // marked for approval, which fits an action text that allows a rehearsal.
            if (settings.Options.DryRun && productionTarget &&
                (currentPhase == MigrationPipelinePhase.Ready ||
                 currentPhase == MigrationPipelinePhase.AwaitingConfirmation))
            {
                items.Add(new MigrationRecommendation(
                    "DryRunLeftOnBeforeMigrating",
                    RecommendationSeverity.Warning,
                    "Dry run is still enabled",
                    "Dry run is on while targeting production. Start will not write.",
                    "Leave Dry run on for a rehearsal, then clear it on Options before the real production run.",
                    RequiresApproval: false));
            }

            // The checkpoint flag comes from the caller; this method does not inspect any
            // checkpoint itself.
            if (hasResumableCheckpoint && !settings.Options.SkipAlreadyMigrated)
            {
                items.Add(new MigrationRecommendation(
                    "SkipAlreadyMigratedOffOnResume",
                    RecommendationSeverity.Warning,
                    "Resume without skip-already-migrated",
                    "A prior checkpoint exists but Skip already migrated is off.",
                    "Enable Skip already migrated (Resume last run does this automatically) to avoid duplicate writes.",
                    RequiresApproval: true));
            }
        }

        // This runs whether or not settings exist. An empty ModuleDocumentCounts also sums to zero
        // and triggers it.
        if (discovery is not null && discovery.ModuleDocumentCounts.Values.Sum() == 0)
        {
            items.Add(new MigrationRecommendation(
                "EmptySource",
                RecommendationSeverity.Warning,
                "No documents discovered",
                "Selected modules reported zero header rows in the legacy database.",
                "Confirm the source connection points at the intended legacy database.",
                RequiresApproval: true));
        }

        // The telemetry rules compare against Options, so telemetry without settings adds nothing.
        if (telemetry is not null && settings is not null)
        {
            // This fires for Network or TargetWrite bottlenecks when the batch size is above 50.
            // BatchSize 200 gives an action reading "currently 200", while 50 or less adds
            // nothing. The detail text is the telemetry's own label.
            if (telemetry.Bottleneck is MigrationBottleneck.Network or MigrationBottleneck.TargetWrite &&
                settings.Options.BatchSize > 50)
            {
                items.Add(new MigrationRecommendation(
                    "AdjustBatchSize",
                    RecommendationSeverity.Warning,
                    "Bottleneck suggests smaller batches",
                    telemetry.BottleneckLabel,
                    $"Halve Batch size on Options (currently {settings.Options.BatchSize}) to reduce write/network pressure.",
                    RequiresApproval: true));
            }

            // A nonzero write rate is required, so a run that has written nothing yet gets no
            // hint. A pipeline depth of 4 or more also suppresses it.
            if (telemetry.Bottleneck == MigrationBottleneck.SourceRead &&
                settings.Options.PipelineDepth < 4 &&
                telemetry.TargetWriteDocsPerSecond > 0)
            {
                items.Add(new MigrationRecommendation(
                    "RaisePipelineDepth",
                    RecommendationSeverity.Info,
                    "Source read is the bottleneck",
                    telemetry.BottleneckLabel,
                    "Raise Pipeline depth on Options so the writer stays fed while the source reads.",
                    RequiresApproval: false));
            }
        }

        // In these phases this Info record is always added, whatever the other inputs, so Healthy
        // can never appear alongside it.
        if (currentPhase is MigrationPipelinePhase.Ready or MigrationPipelinePhase.AwaitingConfirmation)
        {
            items.Add(new MigrationRecommendation(
                "RunDryRunFirst",
                RecommendationSeverity.Info,
                "Run a dry run before production",
                "A dry run transforms and validates without committing target writes.",
                "Use Estimate dry run (or enable Dry run on Options) and review creates/skips/errors.",
                RequiresApproval: false));
        }

        // Healthy is a fallback that is added only when no earlier rule fired.
        if (items.Count == 0)
        {
            items.Add(new MigrationRecommendation(
                "Healthy",
                RecommendationSeverity.Info,
                "No urgent recommendations",
                "Preflight and profiling did not surface actionable issues.",
                "Proceed with dry run, then production with confirmation safeguards.",
                RequiresApproval: false));
        }

        // Grouping is case-insensitive, and sorting uses the Severity enum's numeric value
        // descending, then the title. Why is filled only when it is null, so a record that already
        // carries one keeps it.
        return items
            .GroupBy(i => i.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(i => i.Severity)
            .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
            .Select(i => i with { Why = i.Why ?? RecommendationExplainer.Explain(i.Code) })
            .ToList();
    }

    /// <summary>
    /// This counts entries whose IsSettled is false; an empty list gives 0.
    /// </summary>
    private static int CountUnsettled(IEnumerable<OrgMappingEntry> entries) => entries.Count(e => !e.IsSettled);
}
