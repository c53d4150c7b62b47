/*
 * Three immutable records with value equality hold analytics data; each carries RunId and Module,
 * so entries from one run can be grouped.
 */
using System;

namespace CalbeLor.LegacyMigrator.Services.Analytics;

public sealed record AnalyticsThroughputSample(
    string RunId,
    DateTimeOffset CapturedAtUtc,
    double RecordsPerSecond,
    long ProcessedCumulative,
    string Module);

public sealed record AnalyticsErrorTally(
    string RunId,
    string Category,
    string Module,
    long Count,
    string SampleReason);

/// <summary>
/// Matched is stored as passed in and is not computed from SourceValue and TargetValue.
/// </summary>
public sealed record AnalyticsReconciliationLine(
    string RunId,
    string Module,
    string Metric,
    double SourceValue,
    double TargetValue,
    bool Matched,
    string Status);
