/*
 * Holds mutable counters, stage labels and rate figures for one in-flight job, plus two observable
 * collections of per-module progress and reconciliation lines that are created once with the
 * instance and kept for its lifetime.
 */
using System;
using System.Collections.ObjectModel;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Reporting;

namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

/// <summary>A point-in-time, UI-thread view of the in-flight migration job.</summary>
public sealed class LiveRunSnapshot
{
    public string? RunId { get; set; }
    /// <summary>
    /// Defaults to "Idle" so an instance read before any run reports a readable status instead of
    /// null.
    /// </summary>
    public string Status { get; set; } = "Idle";
    public DateTimeOffset? StartedAtUtc { get; set; }
    public string CurrentModule { get; set; } = string.Empty;
    public string CurrentStage { get; set; } = string.Empty;
    public long Total { get; set; }
    public long Processed { get; set; }
    public long Succeeded { get; set; }
    public long Failed { get; set; }
    public long Skipped { get; set; }
    public long Duplicates { get; set; }
    public int WarningCount { get; set; }
    public int ErrorCount { get; set; }
    public double OverallFraction { get; set; }
    public double RecordsPerSecond { get; set; }
    /// <summary>
    /// Get-only, so the collection itself is never swapped out; callers change it in place, and
    /// each add, remove or clear raises a change notification.
    /// </summary>
    public ObservableCollection<ModuleProgress> Modules { get; } = new();
    public ObservableCollection<ReconciliationLine> Reconciliation { get; } = new();
    public string ReconciliationSummary { get; set; } = string.Empty;
}
