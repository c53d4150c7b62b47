using System;
using System.Collections.Generic;

namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

/// <summary>
/// A point-in-time, immutable view of the executive dashboard — current run state, the KPI
/// strip, throughput metrics, module analytics, distribution series, insights and prior-run deltas.
/// </summary>
public sealed record DashboardSnapshot(
    bool HasLiveRun,
    string StatusLabel,
    string SourceTargetLabel,
    DateTimeOffset? StartedAt,
    TimeSpan Elapsed,
    string CurrentOperation,
    string CurrentModule,
    HealthScoreResult Health,
    IReadOnlyList<ExecutiveKpi> Kpis,
    double ProgressFraction,
    long Total,
    long Processed,
    long Succeeded,
    long Failed,
    long Skipped,
    long Pending,
    double RecordsPerSecond,
    TimeSpan? Eta,
    IReadOnlyList<ModuleAnalyticsRow> Modules,
    IReadOnlyList<ChartSlice> OutcomeSlices,
    IReadOnlyList<ChartSlice> ErrorSlices,
    IReadOnlyList<InsightItem> Insights,
    ReconciliationSummaryVm Reconciliation,
    IReadOnlyList<ThroughputPoint> Throughput,
    IReadOnlyList<HistoricalDelta> Historical,
    CalbeLor.LegacyMigrator.Services.Analytics.AnalyticsRunRecord? PreviousRun);
