/*
 * Turns synchronization job records and per-record audit entries into display-ready string rows,
 * and drives a job history page over them. SyncJobsViewModel resolves the target database from the
 * shared profile and lists jobs for the tenant through SynchronizationAuditService. Jobs that
 * TryReconcileStale changes are saved back before they are shown. Each job is wrapped in a
 * SyncJobListItem, status totals are counted, and the visible Jobs collection is filtered by
 * StatusFilter. Selecting a job loads its record audits, and generation counters keep a superseded
 * load from adding rows. RelativeTimeFormatter builds the "ago" and "in" phrases, while
 * SyncKpiCard and SyncEntityStatusItem are plain display rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Security;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using Serilog;

namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>List row for a synchronization job.</summary>
public sealed class SyncJobListItem
{
    public SyncJobListItem(SynchronizationJob job)
    {
        Job = job;
        // The "N" format gives 32 hex digits with no hyphens, and only the first 8 are kept as a
        // short display id.
        JobId = job.JobId.ToString("N")[..8];
        // Any source kind other than ThirdPartyApi is labelled MSSQL, and any destination other
        // than RestApi is labelled Database.
        Source = job.Scope.SourceKind == SyncSourceKind.ThirdPartyApi ? "Third-Party API" : "MSSQL";
        Destination = job.Scope.Destination == SyncDestinationKind.RestApi ? "REST API" : "Database";
        // "g" is the culture's short date plus short time, shown in the machine's local zone.
        Started = job.StartedUtc.ToLocalTime().ToString("g");
        StartedRelative = RelativeTimeFormatter.FormatAgo(job.StartedUtc);
        // "—" is shown while the job has no completion time. Hours run past 24, so a job of a day
        // or more shows its whole length.
        Duration = job.CompletedUtc - job.StartedUtc is { } elapsed
            ? $@"{(int)elapsed.TotalHours:00}:{elapsed:mm\:ss}"
            : "—";
        // Status keeps the enum member name, and the Is* flags below compare against nameof, so
        // they depend on this exact text.
        Status = job.Status.ToString();
        Processed = job.RecordsProcessed.ToString("N0");
        Inserted = job.RecordsInserted.ToString("N0");
        Skipped = job.RecordsSkipped.ToString("N0");
        Failed = job.ValidationFailures.ToString("N0");
        Duplicates = job.DuplicatesPrevented.ToString("N0");
        // "—" doubles as a no-error marker that OnSelectedJobChanged tests for.
        ErrorMessage = string.IsNullOrWhiteSpace(job.ErrorMessage) ? "—" : job.ErrorMessage;
        Summary = $"{job.RecordsProcessed:N0} processed · {job.RecordsInserted:N0} inserted · {job.RecordsSkipped:N0} already existed/skipped · {job.DuplicatesPrevented:N0} duplicates prevented · {job.ValidationFailures:N0} failed";
    }

    public SynchronizationJob Job { get; }
    public string JobId { get; }
    public string Source { get; }
    public string Destination { get; }
    public string Started { get; }
    public string StartedRelative { get; }
    public string Duration { get; }
    public string Status { get; }
    public string Processed { get; }
    public string Inserted { get; }
    public string Skipped { get; }
    public string Failed { get; }
    public string Duplicates { get; }
    public string ErrorMessage { get; }
    public string Summary { get; }
    public bool IsFailed => Status == nameof(SynchronizationJobStatus.Failed);
    public bool IsCancelled => Status == nameof(SynchronizationJobStatus.Cancelled);

    public bool IsPartiallyCompleted => Status == nameof(SynchronizationJobStatus.PartiallyCompleted);

    /// <summary>
    /// Queued and every active stage count as running, and this flag feeds both RunningCount and
    /// the "In progress" filter.
    /// </summary>
    public bool IsRunning => Status is nameof(SynchronizationJobStatus.Running)
        or nameof(SynchronizationJobStatus.Retrieving)
        or nameof(SynchronizationJobStatus.Validating)
        or nameof(SynchronizationJobStatus.Synchronizing)
        or nameof(SynchronizationJobStatus.Verifying)
        or nameof(SynchronizationJobStatus.Queued);

    public bool IsCompleted => Status == nameof(SynchronizationJobStatus.Completed);
}

/// <summary>Record-level audit row.</summary>
public sealed class SyncRecordAuditItem
{
    public SyncRecordAuditItem(SyncRecordAudit audit)
    {
        Entity = audit.Entity.ToString();
        SourceId = audit.SourceIdentifier;
        Operation = audit.Operation.ToString();
        Status = audit.Status;
        // Only a null message becomes "—"; an empty string is shown as it is.
        Error = audit.ErrorMessage ?? "—";
        Time = audit.TimestampUtc.ToLocalTime().ToString("T");
    }

    public string Entity { get; }
    public string SourceId { get; }
    public string Operation { get; }
    public string Status { get; }
    public string Error { get; }
    public string Time { get; }
}

/// <summary>Synchronization job history with drill-in audit detail.</summary>
public sealed partial class SyncJobsViewModel : PageViewModel, IPageNavigationAware
{
    /// <summary>
    /// _allJobs holds every loaded row, while Jobs holds only the rows passing the current filter.
    /// </summary>
    private readonly AppState _state;
    private List<SyncJobListItem> _allJobs = new();
    /// <summary>
    /// Each load bumps its counter and keeps the value, and a load whose value no longer matches
    /// stops adding rows.
    /// </summary>
    private int _refreshGeneration;
    private int _auditGeneration;

    [ObservableProperty] private string _status = "Synchronization job history.";
    [ObservableProperty] private bool _hasJobs;
    [ObservableProperty] private SyncJobListItem? _selectedJob;
    [ObservableProperty] private string _selectedJobSummary = "Select a job to view details and record-level audit.";
    [ObservableProperty] private string _statusFilter = "All";
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private int _partialCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _runningCount;
    [ObservableProperty] private bool _hasSelectedAudits;
    [ObservableProperty] private string _auditStatus = "Select a job to view record-level audit.";

    public ObservableCollection<SyncJobListItem> Jobs { get; } = new();

    public ObservableCollection<SyncRecordAuditItem> SelectedAudits { get; } = new();

    /// <summary>
    /// These strings must match the ApplyFilter switch cases exactly; any unmatched value shows all
    /// jobs.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        new[] { "All", "Completed", "Partially completed", "Failed", "Cancelled", "In progress" };

    public SyncJobsViewModel(AppState state)
        : base(
            "Sync Jobs",
            "M4 6 H20 V18 H4 Z M8 10 H16 M8 14 H13")
    {
        _state = state;
        // The task is not awaited, but RefreshAsync catches its own exceptions and reports them
        // through Status.
        _ = RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var generation = ++_refreshGeneration;
        _allJobs.Clear();
        Jobs.Clear();

        try
        {
            // The profile's tenant is used unless the target resolves, in which case the resolved
            // tenant replaces it.
            var tenantId = _state.Profile.Target.TenantId;
            string? targetConnection = null;
            var usingLocalJobsOnly = false;

            if (!_state.Profile.Target.HasUsableConnection)
            {
                usingLocalJobsOnly = true;
                Log.Information("Target database is not configured; showing local sync job history only.");
            }
            else
            {
                try
                {
                    (targetConnection, tenantId) = await MigrationEnvironment
                        .ResolveTargetAsync(_state.Profile)
                        .ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    usingLocalJobsOnly = true;
                    Log.Warning(ex, "Could not resolve target database for sync job history; showing local jobs only.");
                }
            }

            // targetConnection stays null when no usable connection exists or resolving failed,
            // which the log messages treat as local history only.
            var audit = new SynchronizationAuditService(targetConnection);
            var jobs = await audit.ListJobsAsync(tenantId, 50).ConfigureAwait(true);
            foreach (var job in jobs)
            {
                // Only jobs that reconciliation changed are written back, so the stored record
                // matches what the list shows.
                if (SyncJobMaintenance.TryReconcileStale(job))
                    await audit.SaveJobAsync(job).ConfigureAwait(true);
                // A newer refresh has cleared the lists since this one started, and its rows
                // replace these.
                if (generation != _refreshGeneration)
                    return;
                _allJobs.Add(new SyncJobListItem(job));
            }

            // The totals come from all loaded jobs, not the filtered view, so changing the filter
            // leaves them unchanged.
            CompletedCount = _allJobs.Count(j => j.IsCompleted);
            PartialCount = _allJobs.Count(j => j.IsPartiallyCompleted);
            FailedCount = _allJobs.Count(j => j.IsFailed);
            RunningCount = _allJobs.Count(j => j.IsRunning);

            // ApplyFilter sets HasJobs, which the status text below reads, so it must run first.
            ApplyFilter();

            // A blank tenant id is shown as "default".
            var tenant = string.IsNullOrWhiteSpace(tenantId) ? "default" : tenantId;
            Status = HasJobs
                ? $"Tenant {tenant} · {_allJobs.Count} job(s) · {CompletedCount} completed · {FailedCount} failed."
                : $"Tenant {tenant} · no synchronization jobs yet.";
            if (usingLocalJobsOnly)
                Status += " (local job history only — target database unreachable.)";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load synchronization jobs");
            // Exception text may carry a connection string, so it is redacted before display.
            Status = $"Could not load jobs: {ConnectionStringRedactor.Redact(ex.Message)}";
            HasJobs = false;
        }
    }

    private void ApplyFilter()
    {
        // Jobs is rebuilt from _allJobs on every call, so it never holds rows that were not
        // loaded.
        Jobs.Clear();
        IEnumerable<SyncJobListItem> filtered = StatusFilter switch
        {
            "Completed" => _allJobs.Where(j => j.IsCompleted),
            "Partially completed" => _allJobs.Where(j => j.IsPartiallyCompleted),
            "Failed" => _allJobs.Where(j => j.IsFailed),
            "Cancelled" => _allJobs.Where(j => j.IsCancelled),
            "In progress" => _allJobs.Where(j => j.IsRunning),
            _ => _allJobs
        };

        foreach (var job in filtered)
            Jobs.Add(job);

        HasJobs = Jobs.Count > 0;
    }

    partial void OnSelectedJobChanged(SyncJobListItem? value)
    {
        // For example, a failed job shows its error text, while a job without one shows its counts
        // summary.
        SelectedJobSummary = value is null
            ? "Select a job to view details and record-level audit."
            : value.ErrorMessage == "—"
                ? $"Job {value.JobId} · {value.Status} · {value.Summary}"
                : $"Job {value.JobId} · {value.Status} · {value.ErrorMessage}";
        // The audit load runs unawaited, and its generation check drops the results if the
        // selection changes again.
        _ = LoadAuditsAsync(value);
    }

    /// <summary>
    /// Changing the filter only re-filters rows already held and does not reload from storage.
    /// </summary>
    partial void OnStatusFilterChanged(string value) => ApplyFilter();

    private async Task LoadAuditsAsync(SyncJobListItem? item)
    {
        var generation = ++_auditGeneration;
        // The audits are cleared before the null check, so deselecting a job empties the audit
        // grid.
        SelectedAudits.Clear();
        HasSelectedAudits = false;
        if (item is null)
        {
            AuditStatus = "Select a job to view record-level audit.";
            return;
        }

        try
        {
            string? targetConnection = null;
            // A failure to resolve is swallowed, leaving the connection null so the service still
            // runs without one.
            try
            {
                (targetConnection, _) = await MigrationEnvironment
                    .ResolveTargetAsync(_state.Profile)
                    .ConfigureAwait(true);
            }
            catch
            {
                // Local audit may still exist.
            }

            var audit = new SynchronizationAuditService(targetConnection);
            var audits = await audit.ListRecordAuditsAsync(item.Job.JobId).ConfigureAwait(true);
            // Another job was selected meanwhile; its load shows its own rows.
            if (generation != _auditGeneration)
                return;
            foreach (var a in audits)
                SelectedAudits.Add(new SyncRecordAuditItem(a));

            HasSelectedAudits = SelectedAudits.Count > 0;
            // With no rows, a null or blank connection points the operator at configuring a
            // database destination; otherwise the job simply has no entries.
            AuditStatus = HasSelectedAudits
                ? $"{SelectedAudits.Count} audit record(s) for job {item.JobId}."
                : string.IsNullOrWhiteSpace(targetConnection)
                    ? "Record audit is stored in the target database — configure a database destination to view details."
                    : "No per-record audit entries for this job.";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load record audit for job {JobId}", item.Job.JobId);
            AuditStatus = $"Could not load audit: {ConnectionStringRedactor.Redact(ex.Message)}";
        }
    }

    /// <summary>
    /// Every navigation to the page reloads the job list.
    /// </summary>
    public void OnNavigatedTo() => _ = RefreshAsync();
}

/// <summary>
/// A null hint becomes an empty string, so bindings never see null.
/// </summary>
public sealed class SyncKpiCard
{
    public SyncKpiCard(string label, string value, string? hint = null)
    {
        Label = label;
        Value = value;
        Hint = hint ?? string.Empty;
    }

    public string Label { get; }
    public string Value { get; }
    public string Hint { get; }
}

public sealed class SyncEntityStatusItem
{
    public SyncEntityStatusItem(MigrationModule module, string status, string detail, bool isHealthy)
    {
        Module = module;
        // Modules without a listed title fall back to the enum name.
        Title = module switch
        {
            MigrationModule.ItemCodes => "Item codes",
            MigrationModule.SentInvoices => "Sent invoices",
            MigrationModule.ReceivedInvoices => "Received invoices",
            MigrationModule.Receipts => "Receipts",
            _ => module.ToString()
        };
        Status = status;
        Detail = detail;
        IsHealthy = isHealthy;
    }

    public MigrationModule Module { get; }
    public string Title { get; }
    public string Status { get; }
    public string Detail { get; }
    public bool IsHealthy { get; }
}

/// <summary>Relative time strings for operator-friendly date display.</summary>
public static class RelativeTimeFormatter
{
    /// <summary>
    /// Worked thresholds: 45 seconds gives "Just now", 90 minutes gives "1 hour ago", 3 days gives
    /// "3 days ago", and 8 days gives the local "g" date. A future time has a negative delta and
    /// also yields "Just now".
    /// </summary>
    public static string FormatAgo(DateTimeOffset? value)
    {
        if (!value.HasValue)
            return "Never";

        var delta = DateTimeOffset.UtcNow - value.Value;
        if (delta.TotalMinutes < 1) return "Just now";
        if (delta.TotalHours < 1) return $"{(int)delta.TotalMinutes} minute{Plural((int)delta.TotalMinutes)} ago";
        if (delta.TotalDays < 1) return $"{(int)delta.TotalHours} hour{Plural((int)delta.TotalHours)} ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays} day{Plural((int)delta.TotalDays)} ago";
        return value.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// Counts round up. 61 seconds ahead is 1.02 minutes, which becomes "in 2 minutes". Exactly 60
    /// minutes falls to the hour branch as "in 1 hour", and 24 hours or more shows the local date.
    /// </summary>
    public static string FormatUntil(DateTimeOffset? value)
    {
        if (!value.HasValue)
            return "Not scheduled";

        var delta = value.Value - DateTimeOffset.UtcNow;
        if (delta.TotalSeconds <= 0) return "Due now";
        if (delta.TotalMinutes < 60) return $"in {(int)Math.Ceiling(delta.TotalMinutes)} minute{Plural(Math.Ceiling(delta.TotalMinutes))}";
        if (delta.TotalHours < 24) return $"in {(int)Math.Ceiling(delta.TotalHours)} hour{Plural(Math.Ceiling(delta.TotalHours))}";
        return value.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// The 0.01 tolerance treats 1 as singular, while 0 and 2 get "s".
    /// </summary>
    private static string Plural(double value) =>
        Math.Abs(value - 1) < 0.01 ? "" : "s";
}
