using System;
using System.Collections.Generic;
using CalbeLor.LegacyMigrator.Core.Reporting;

namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

/// <summary>
/// Immutable chart slice for severity and distribution visuals.
/// </summary>
public sealed record ChartSlice(string Label, double Value, string BrushKey, double RelativePercent = 0);

/// <summary>
/// Throughput snapshot during execution.
/// </summary>
public sealed record ThroughputPoint(DateTimeOffset At, double RecordsPerSecond, long ProcessedCumulative);

/// <summary>
/// Health score with its band and interpretation.
/// </summary>
public sealed record HealthScoreResult(int Score, string Band, string Interpretation, InsightSeverity Severity);

/// <summary>
/// Reconciliation summary for post-migration trust UI.
/// </summary>
public sealed record ReconciliationSummaryVm(
    ReconciliationStatusKind Status,
    string StatusLabel,
    long SourceRecords,
    long MigratedRecords,
    long TargetRecords,
    long Missing,
    long Extra,
    long Mismatched,
    long Reconciled,
    double ReconciliationPercent,
    IReadOnlyList<ReconciliationLine> Lines);

/// <summary>
/// Side-by-side delta between two runs.
/// </summary>
public sealed record HistoricalDelta(
    string Metric,
    string CurrentValue,
    string PreviousValue,
    string DeltaLabel,
    bool IsImprovement);
