using System.Collections.ObjectModel;
using CalbeLor.LegacyMigrator.Core.Assistant;
using CalbeLor.LegacyMigrator.Services.Analytics;

namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

/// <summary>Turns the app state and the live run into the Command Center's dashboard snapshot.</summary>
public static class MigrationIntelligenceAggregator
{
    private static readonly HashSet<string> EndStatuses =
        new(StringComparer.OrdinalIgnoreCase) { "Idle", "Completed", "PartiallyCompleted", "Failed", "Cancelled" };

    /// <param name="errorTallies">Failures by category for the error chart; without them the chart shows failures by module.</param>
    public static DashboardSnapshot Build(
        AppState state,
        LiveRunSnapshot live,
        IReadOnlyList<ThroughputPoint> throughput,
        AnalyticsRunRecord? previousRun,
        IReadOnlyList<AnalyticsErrorTally>? errorTallies,
        ObservableCollection<MigrationRecommendation> recommendations)
    {
        var hasLiveRun = !string.IsNullOrWhiteSpace(live.RunId);
        var modules = live.Modules.Select(m => new ModuleAnalyticsRow(
            m.Module,
            MigrationModuleLabels.Title(m.Module),
            m.Total,
            TargetCount(live, m.Module) ?? m.Succeeded,
            m.Succeeded,
            m.Failed,
            m.Skipped,
            m.DuplicatesPrevented,
            0,
            m.Processed > 0 ? 100.0 * m.Succeeded / m.Processed : 0,
            m.Elapsed)).ToList();

        var pending = Math.Max(0, live.Total - live.Processed);
        var elapsed = live.Modules.Count > 0
            ? TimeSpan.FromTicks(live.Modules.Sum(m => m.Elapsed.Ticks))
            : live.StartedAtUtc is { } started ? DateTimeOffset.UtcNow - started : TimeSpan.Zero;
        TimeSpan? eta = live.RecordsPerSecond > 0 && pending > 0 && !EndStatuses.Contains(live.Status)
            ? TimeSpan.FromSeconds(pending / live.RecordsPerSecond)
            : null;
        var reconciliation = Reconcile(live);
        var health = Health(state, live, reconciliation);

        var errorSlices = errorTallies is null
            ? MigrationChartFactory.ErrorByModule(modules)
            : Scaled(errorTallies.GroupBy(t => t.Category).Select(g => new ChartSlice(g.Key, g.Sum(t => t.Count), "DangerBrush")).ToList());

        var profile = state.Profile;
        var target = profile.Api.UseSecureApi ? "Secure Migration API" : $"Tenant {OrNotSet(profile.Target.TenantId)}";

        return new DashboardSnapshot(
            hasLiveRun,
            hasLiveRun ? live.Status : state.PipelinePhase.ToString(),
            $"{OrNotSet(profile.Source.Server)} / {OrNotSet(profile.Source.Database)} → {target}",
            live.StartedAtUtc,
            elapsed,
            string.IsNullOrWhiteSpace(live.CurrentStage) ? "—" : live.CurrentStage,
            string.IsNullOrWhiteSpace(live.CurrentModule) ? "—" : live.CurrentModule,
            health,
            Kpis(live, reconciliation, previousRun),
            live.OverallFraction,
            live.Total,
            live.Processed,
            live.Succeeded,
            live.Failed,
            live.Skipped,
            pending,
            live.RecordsPerSecond,
            eta,
            modules,
            MigrationChartFactory.OutcomeMix(live.Succeeded, live.Failed, live.Skipped, live.Duplicates),
            errorSlices,
            Insights(state, live, reconciliation, recommendations),
            reconciliation,
            throughput,
            live.Processed > 0 && previousRun is not null ? Historical(live, health.Score, elapsed, previousRun) : [],
            previousRun);
    }

    /// <summary>E.g. 45 s → "45s", 125 s → "2m 05s", 3723 s → "1h 02m 03s", 26 h → "1d 02h".</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;
        if (duration.TotalDays >= 1)
            return $"{(int)duration.TotalDays}d {duration.Hours:00}h";
        if (duration.TotalHours >= 1)
            return $"{(int)duration.TotalHours}h {duration.Minutes:00}m {duration.Seconds:00}s";
        return duration.TotalMinutes >= 1 ? $"{duration.Minutes}m {duration.Seconds:00}s" : $"{duration.Seconds}s";
    }

    private static string OrNotSet(string value) => string.IsNullOrWhiteSpace(value) ? "(not set)" : value;

    private static long? TargetCount(LiveRunSnapshot live, Core.Configuration.MigrationModule module)
    {
        var line = live.Reconciliation.FirstOrDefault(l => l.Module == module && l.Measure == "Documents");
        return line is null ? null : (long)line.Target;
    }

    /// <summary>Document counts give missing/extra/reconciled; any other unmatched measure counts as mismatched.</summary>
    private static ReconciliationSummaryVm Reconcile(LiveRunSnapshot live)
    {
        var lines = live.Reconciliation.ToList();
        var documents = lines.Where(l => l.Measure == "Documents").ToList();
        var source = (long)documents.Sum(l => l.Source);
        var targetCount = (long)documents.Sum(l => l.Target);
        var missing = (long)documents.Sum(l => Math.Max(0, l.Source - l.Target));
        var extra = (long)documents.Sum(l => Math.Max(0, l.Target - l.Source));
        var reconciled = (long)documents.Sum(l => Math.Min(l.Source, l.Target));
        var mismatched = lines.Count(l => l.Measure != "Documents" && !l.Matches);
        var percent = source > 0 ? 100.0 * reconciled / source : lines.Count > 0 ? 100 : 0;
        var (kind, label) = lines.Count == 0 ? (ReconciliationStatusKind.Unknown, "Not reconciled yet")
            : lines.All(l => l.Matches) ? (ReconciliationStatusKind.FullyReconciled, "Fully reconciled")
            : percent >= 95 ? (ReconciliationStatusKind.PartiallyReconciled, "Partially reconciled")
            : (ReconciliationStatusKind.RequiresAttention, "Requires attention");
        return new ReconciliationSummaryVm(kind, label, source, live.Succeeded, targetCount, missing, extra, mismatched, reconciled, percent, lines);
    }

    /// <summary>
    /// Before a run the score is the preflight readiness; during and after it, the share of
    /// documents handled without failure, less 15 when reconciliation does not balance.
    /// </summary>
    private static HealthScoreResult Health(AppState state, LiveRunSnapshot live, ReconciliationSummaryVm reconciliation)
    {
        if (live.Processed == 0)
        {
            var readiness = (int)Math.Round(state.ReadinessFraction * 100);
            return readiness == 0
                ? new HealthScoreResult(0, "—", "Connect and run a migration to compute the health score.", InsightSeverity.Information)
                : Scored(readiness, "Readiness from the last preflight. Run a migration for live health.");
        }

        var score = 100.0 * (live.Succeeded + live.Skipped) / live.Processed;
        if (reconciliation.Status is ReconciliationStatusKind.PartiallyReconciled or ReconciliationStatusKind.RequiresAttention)
            score -= 15;
        var value = (int)Math.Round(Math.Clamp(score, 0, 100));
        return Scored(value, live.Failed > 0
            ? $"{live.Failed:N0} of {live.Processed:N0} document(s) failed; review the issues on Run."
            : $"{live.Processed:N0} document(s) handled without failures.");
    }

    private static HealthScoreResult Scored(int score, string interpretation) => score switch
    {
        >= 90 => new(score, "Excellent", interpretation, InsightSeverity.Healthy),
        >= 75 => new(score, "Good", interpretation, InsightSeverity.Information),
        >= 50 => new(score, "Fair", interpretation, InsightSeverity.Warning),
        _ => new(score, "At risk", interpretation, InsightSeverity.Critical)
    };

    private static List<ExecutiveKpi> Kpis(LiveRunSnapshot live, ReconciliationSummaryVm reconciliation, AnalyticsRunRecord? previous)
    {
        var successRate = live.Processed > 0 ? 100.0 * live.Succeeded / live.Processed : 0;
        var previousRate = previous is { Processed: > 0 } ? 100.0 * previous.Succeeded / previous.Processed : (double?)null;
        return
        [
            new("processed", "Processed", live.Processed.ToString("N0"), $"of {live.Total:N0} document(s)",
                Trend(live.Processed, previous?.Processed), InsightSeverity.Information),
            new("successRate", "Success rate", $"{successRate:0.#}%", $"{live.Succeeded:N0} succeeded",
                previousRate is { } rate ? $"{successRate - rate:+0.#;-0.#;0} pts vs previous" : string.Empty,
                successRate >= 99 || live.Processed == 0 ? InsightSeverity.Healthy : InsightSeverity.Warning, IsPercent: true),
            new("failed", "Failed", live.Failed.ToString("N0"), "documents rejected or quarantined",
                Trend(live.Failed, previous?.Failed), live.Failed > 0 ? InsightSeverity.Critical : InsightSeverity.Healthy),
            new("validation", "Validation issues", live.ErrorCount.ToString("N0"), $"{live.WarningCount:N0} warning(s)",
                string.Empty, live.ErrorCount > 0 ? InsightSeverity.Warning : InsightSeverity.Healthy),
            new("duplicates", "Duplicates prevented", live.Duplicates.ToString("N0"), "already in the target",
                string.Empty, InsightSeverity.Information),
            new("sourceVsTarget", "Source vs target", $"{reconciliation.TargetRecords:N0} / {reconciliation.SourceRecords:N0}",
                reconciliation.StatusLabel, string.Empty, reconciliation.Status switch
                {
                    ReconciliationStatusKind.FullyReconciled => InsightSeverity.Healthy,
                    ReconciliationStatusKind.PartiallyReconciled => InsightSeverity.Warning,
                    ReconciliationStatusKind.RequiresAttention => InsightSeverity.Critical,
                    _ => InsightSeverity.Information
                }),
        ];
    }

    private static string Trend(long current, long? previous) =>
        previous is { } p ? $"{current - p:+#,0;-#,0;0} vs previous" : string.Empty;

    private static List<InsightItem> Insights(AppState state, LiveRunSnapshot live, ReconciliationSummaryVm reconciliation,
        IEnumerable<MigrationRecommendation> recommendations)
    {
        var insights = new List<InsightItem>();
        if (live.Failed > 0)
            insights.Add(new(InsightSeverity.Critical, $"{live.Failed:N0} document(s) failed",
                "Failed documents were not written to the target.", "Open Run to review the issues and export the failure report."));
        if (reconciliation.Status == ReconciliationStatusKind.RequiresAttention)
            insights.Add(new(InsightSeverity.Critical, "Reconciliation requires attention",
                $"{reconciliation.Missing:N0} missing, {reconciliation.Extra:N0} extra, {reconciliation.Mismatched:N0} mismatched total(s)."));
        else if (reconciliation.Status == ReconciliationStatusKind.PartiallyReconciled)
            insights.Add(new(InsightSeverity.Warning, "Reconciliation is partial", $"{reconciliation.ReconciliationPercent:0.#}% of source documents reconciled."));
        if (live.Duplicates > 0)
            insights.Add(new(InsightSeverity.Information, $"{live.Duplicates:N0} duplicate(s) prevented", "These documents were already in the target and were skipped."));
        if (state.ReadinessFraction > 0)
            insights.Add(state.PreflightPassed
                ? new(InsightSeverity.Healthy, "Preflight passed", state.ReadinessSummary)
                : new(InsightSeverity.Warning, "Preflight is blocking the run", state.ReadinessSummary, "Resolve the blocked checks on Run."));
        if (state.ConnectionsComplete && !state.MappingComplete)
            insights.Add(new(InsightSeverity.Information, "Mapping not confirmed", "Organisation mappings decide where each document lands.", "Open Mapping."));
        foreach (var r in recommendations)
            insights.Add(new(r.Severity switch
            {
                RecommendationSeverity.Critical => InsightSeverity.Critical,
                RecommendationSeverity.Warning => InsightSeverity.Warning,
                _ => InsightSeverity.Information
            }, r.Title, r.Detail, r.SuggestedAction));
        return insights;
    }

    private static List<HistoricalDelta> Historical(LiveRunSnapshot live, int healthScore, TimeSpan elapsed, AnalyticsRunRecord previous)
    {
        double Rate(long ok, long processed) => processed > 0 ? 100.0 * ok / processed : 0;
        var rate = Rate(live.Succeeded, live.Processed);
        var previousRate = Rate(previous.Succeeded, previous.Processed);
        var previousElapsed = TimeSpan.FromMilliseconds(previous.DurationMs);
        return
        [
            new("Processed", live.Processed.ToString("N0"), previous.Processed.ToString("N0"),
                $"{live.Processed - previous.Processed:+#,0;-#,0;0}", live.Processed >= previous.Processed),
            new("Failed", live.Failed.ToString("N0"), previous.Failed.ToString("N0"),
                $"{live.Failed - previous.Failed:+#,0;-#,0;0}", live.Failed <= previous.Failed),
            new("Success rate", $"{rate:0.#}%", $"{previousRate:0.#}%", $"{rate - previousRate:+0.#;-0.#;0} pts", rate >= previousRate),
            new("Duration", FormatDuration(elapsed), FormatDuration(previousElapsed),
                (elapsed >= previousElapsed ? "+" : "-") + FormatDuration((elapsed - previousElapsed).Duration()), elapsed <= previousElapsed),
            new("Health score", healthScore.ToString(), previous.HealthScore.ToString(),
                $"{healthScore - previous.HealthScore:+0;-0;0}", healthScore >= previous.HealthScore),
        ];
    }

    /// <summary>Bars scale to the largest slice, as in MigrationChartFactory.ErrorByModule.</summary>
    private static List<ChartSlice> Scaled(List<ChartSlice> slices)
    {
        var max = slices.Count == 0 ? 1 : Math.Max(1, slices.Max(s => s.Value));
        return slices.Select(s => s with { RelativePercent = 100.0 * s.Value / max }).ToList();
    }
}
