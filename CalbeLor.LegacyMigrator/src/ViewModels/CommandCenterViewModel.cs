/*
 * Backs the migration command-center page. It mirrors readiness values from the shared AppState,
 * marks lifecycle steps done or current, and puts "Locked" badges on shell pages. It also rebuilds
 * a dashboard of KPIs, charts, insights and reconciliation from one
 * MigrationIntelligenceAggregator snapshot. A handler on AppState.PropertyChanged starts these
 * refreshes, and it starts or stops a one-second DispatcherTimer. Each tick of that timer rebuilds
 * the dashboard and writes a throughput sample to the analytics store, at most once every three
 * seconds. Sync health is loaded from a health service and a checkpoint store, keyed by the target
 * tenant id, and falls back to placeholder values while connections are incomplete.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Contracts;
using CalbeLor.LegacyMigrator.Core.Assistant;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Logging;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Packages;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Profiling;
using CalbeLor.LegacyMigrator.Core.Reporting;
using CalbeLor.LegacyMigrator.Core.Security;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Services.Analytics;
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;
using Microsoft.Win32;
using Serilog;
using System.Threading;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class CommandCenterViewModel : PageViewModel, IPageNavigationAware
{
    private readonly AppState _state;
    private readonly ShellViewModel _shell;
    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Every instance of this view model shares the same analytics store, so runs written here
    /// appear in RecentRuns on any later refresh.
    /// </summary>
    private readonly MigrationAnalyticsStore _analytics = MigrationAnalyticsStore.Instance;
    /// <summary>
    /// Rolling buffer of live samples, separate from ThroughputPoints, which may hold a historical
    /// run's curve instead. RefreshDashboard caps it at 120 points.
    /// </summary>
    private readonly ObservableCollection<ThroughputPoint> _liveThroughput = [];
    /// <summary>
    /// Starting at MinValue makes the three-second throttle in PersistLiveSampleAsync pass on the
    /// very first sample.
    /// </summary>
    private DateTimeOffset _lastThroughputPersist = DateTimeOffset.MinValue;

    public ObservableCollection<LifecycleStepItem> Steps { get; } = [];

    /// <summary>
    /// Built once when the instance is created. Each default rollback policy becomes "key: label",
    /// and the entries are joined with " · ".
    /// </summary>
    public string RollbackSummary { get; } = string.Join(
        " · ",
        MigrationPackageExporter.DefaultRollbackPolicies()
            .Select(kv => kv.Key + ": " + MigrationPackageExporter.RollbackLabel(kv.Value)));

    public ObservableCollection<ExecutiveKpi> ExecutiveKpis { get; } = [];
    public ObservableCollection<ModuleAnalyticsRow> ModuleRows { get; } = [];
    public ObservableCollection<InsightItem> Insights { get; } = [];
    public ObservableCollection<ChartSlice> OutcomeSlices { get; } = [];
    public ObservableCollection<ChartSlice> ErrorSlices { get; } = [];
    public ObservableCollection<ModuleStackSegment> ModuleStackSegments { get; } = [];
    public ObservableCollection<ThroughputPoint> ThroughputPoints { get; } = [];
    public ObservableCollection<HistoricalDelta> HistoricalDeltas { get; } = [];
    public ObservableCollection<AnalyticsRunRecord> RecentRuns { get; } = [];
    public ObservableCollection<ReconciliationLine> ReconciliationLines { get; } = [];

    /// <summary>
    /// These health values, and the progress, label and reconciliation values below, are written
    /// only by RefreshDashboard from the aggregator snapshot.
    /// </summary>
    [ObservableProperty] private int _healthScore;
    [ObservableProperty] private string _healthBand = "—";
    [ObservableProperty] private string _healthInterpretation = "Connect and run a migration to compute the health score.";
    [ObservableProperty] private InsightSeverity _healthSeverity = InsightSeverity.Information;
    [ObservableProperty] private double _progressFraction;
    [ObservableProperty] private string _progressLabel = "—";
    [ObservableProperty] private string _elapsedLabel = "—";
    [ObservableProperty] private string _etaLabel = "—";
    [ObservableProperty] private string _speedLabel = "—";
    [ObservableProperty] private string _currentOperation = "—";
    [ObservableProperty] private string _currentModuleLabel = "—";
    [ObservableProperty] private string _sourceTargetLabel = "Source → Target";
    [ObservableProperty] private string _migrationStatusLabel = "Idle";
    [ObservableProperty] private string _reconciliationStatusLabel = "Not reconciled yet";
    [ObservableProperty] private string _reconciliationDetail = "Reconciliation appears after a completed run.";
    [ObservableProperty] private InsightSeverity _reconciliationSeverity = InsightSeverity.Information;
    [ObservableProperty] private string _filterModule = "All";
    [ObservableProperty] private string _filterSeverity = "All";
    [ObservableProperty] private AnalyticsRunRecord? _selectedHistoricalRun;
    [ObservableProperty] private bool _hasMigrationData;
    [ObservableProperty] private string _startedAtLabel = "—";
    [ObservableProperty] private string _idleHint = "Run a migration to populate live KPIs and charts.";
    [ObservableProperty] private string _insightsEmptyHint = "Insights appear after preflight, mapping, or a migration run.";
    [ObservableProperty] private string _historyEmptyHint = "Complete a migration to unlock previous-run comparison.";
    [ObservableProperty] private long _reconSource;
    [ObservableProperty] private long _reconTarget;
    [ObservableProperty] private long _reconMissing;
    [ObservableProperty] private long _reconExtra;
    [ObservableProperty] private long _reconMismatch;
    /// <summary>
    /// Filled asynchronously by RefreshDashboardAsync and read by the synchronous RefreshDashboard,
    /// so timer ticks rebuild the dashboard without querying the store.
    /// </summary>
    [ObservableProperty] private AnalyticsRunRecord? _cachedPreviousRun;
    /// <summary>
    /// Holds the run id for which StartRunAsync has already been called, so each live run is
    /// registered once.
    /// </summary>
    private string? _activeAnalyticsRunId;

    /// <summary>
    /// Apart from "All", these strings are compared verbatim with module titles in
    /// RefreshDashboard. A title that doesn't match exactly filters every module out.
    /// </summary>
    public ObservableCollection<string> ModuleFilterOptions { get; } = ["All", "Item codes", "Sent invoices", "Received invoices", "Receipts"];
    /// <summary>
    /// Apart from "All", each option must equal an InsightSeverity name, because the filter
    /// compares Severity.ToString() with it.
    /// </summary>
    public ObservableCollection<string> SeverityFilterOptions { get; } = ["All", "Healthy", "Information", "Warning", "Critical"];

    public CommandCenterViewModel(AppState state, ShellViewModel shell) : base("Command Center", "M3 3 H21 V21 H3 Z M7 7 H17 V11 H7 Z M7 13 H13 V17 H7 Z")
    {
        _state = state;
        _shell = shell;
        // Steps are created once, in lifecycle order. RefreshSteps relies on each step's list
        // position matching its lifecycle index.
        foreach (var step in MigrationLifecycle.ForwardSteps)
        {
            Steps.Add(new LifecycleStepItem(step));
        }

        RefreshSteps();
        // Sets the sync panel to its waiting placeholders until a refresh with completed
        // connections replaces them.
        ApplyDisconnectedSyncHealth();
        // The pass-through properties below have no change events of their own. This handler
        // raises them whenever one of the listed AppState values changes, then refreshes the
        // steps, badges and dashboard, and starts or stops the timer.
        _state.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(AppState.PipelinePhase):
                case nameof(AppState.ReadinessFraction):
                case nameof(AppState.ReadinessSummary):
                case nameof(AppState.BottleneckLabel):
                case nameof(AppState.MappingComplete):
                case nameof(AppState.OptionsReviewed):
                case nameof(AppState.PreflightPassed):
                case nameof(AppState.ThroughputSummary):
                case nameof(AppState.WizardMode):
                case nameof(AppState.ConnectionsComplete):
                    OnPropertyChanged(nameof(ReadinessFraction));
                    OnPropertyChanged(nameof(ReadinessSummary));
                    OnPropertyChanged(nameof(BottleneckLabel));
                    OnPropertyChanged(nameof(ThroughputSummary));
                    OnPropertyChanged(nameof(WizardMode));
                    OnPropertyChanged(nameof(NextStepLabel));
                    OnPropertyChanged(nameof(IsConnected));
                    RefreshSteps();
                    RefreshLockBadges();
                    RefreshDashboard();
                    StartDashboardTimerIfNeeded();
                    // The sync panel is reset only when ConnectionsComplete has just turned false.
                    // Becoming true doesn't load sync health here; OnNavigatedTo or the refresh
                    // command does that.
                    if (e.PropertyName == nameof(AppState.ConnectionsComplete) && !_state.ConnectionsComplete)
                    {
                        ApplyDisconnectedSyncHealth();
                    }

                    break;
            }

            // LiveRun changes reach the dashboard only through this check. PipelinePhase and
            // ThroughputSummary also match the switch above, so for them the dashboard is rebuilt
            // twice.
            if (e.PropertyName is nameof(AppState.LiveRun) or nameof(AppState.PipelinePhase) or nameof(AppState.ThroughputSummary))
            {
                RefreshDashboard();
                StartDashboardTimerIfNeeded();
            }
        };
    }

    /// <summary>
    /// These members read straight through to AppState and hold no copies. Their change events come
    /// from the constructor's handler and from RefreshSteps.
    /// </summary>
    public AppState State => _state;
    public bool IsConnected => _state.ConnectionsComplete;
    public ObservableCollection<MigrationRecommendation> Recommendations => _state.Recommendations;
    public ObservableCollection<ActivityItem> Activity => _state.Activity;
    public double ReadinessFraction => _state.ReadinessFraction;
    public string ReadinessSummary => _state.ReadinessSummary;
    public string BottleneckLabel => _state.BottleneckLabel;
    public string ThroughputSummary => _state.ThroughputSummary;

    /// <summary>
    /// Writes through to AppState. An unchanged value returns early, so setting the same mode again
    /// raises no events and leaves the Status message alone.
    /// </summary>
    public bool WizardMode
    {
        get => _state.WizardMode;
        set
        {
            if (_state.WizardMode == value)
            {
                return;
            }

            _state.WizardMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(NextStepLabel));
            RefreshLockBadges();
            Status = value
                ? "Wizard mode on — unlock pages in order: Connections → Mapping → Options → Run."
                : "Wizard mode off — all pages available.";
        }
    }

    public string NextStepLabel
    {
        // Recomputed on every read from the current phase and the four completion flags, then
        // prefixed with "Next: ".
        get
        {
            var hint = MigrationLifecycle.NextPageHint(
                _state.PipelinePhase,
                _state.ConnectionsComplete,
                _state.MappingComplete,
                _state.OptionsReviewed,
                _state.PreflightPassed);
            return $"Next: {hint}";
        }
    }

    /// <summary>
    /// Called by the shell when this page is shown. Steps and badges are always refreshed; data
    /// loading depends on whether connections are complete.
    /// </summary>
    public void OnNavigatedTo()
    {
        RefreshSteps();
        RefreshLockBadges();
        if (_state.ConnectionsComplete)
        {
            // Both loads start without being awaited and run side by side. Each logs its own load
            // failures instead of throwing to this caller.
            _ = RefreshSyncHealthAsync();
            _ = RefreshDashboardAsync();
        }
        else
        {
            ApplyDisconnectedSyncHealth();
            // When disconnected, the dashboard is hidden without clearing its collections;
            // RefreshDashboard also returns early in this state.
            HasMigrationData = false;
        }

        StartDashboardTimerIfNeeded();
    }

    /// <summary>
    /// Status is one shared message line that almost every command overwrites, so the latest
    /// action's text wins.
    /// </summary>
    [ObservableProperty] private string _status = "Verify source and destination on Connections to unlock migration health and sync status.";
    [ObservableProperty] private SyncHealthLevel _syncHealthLevel = SyncHealthLevel.Warning;
    [ObservableProperty] private string _syncHealthLabel = "Waiting";
    [ObservableProperty] private string _lastSyncLabel = "—";
    [ObservableProperty] private string _nextSyncLabel = "—";
    [ObservableProperty] private string _totalProcessedLabel = "—";
    [ObservableProperty] private string _totalInsertedLabel = "—";
    [ObservableProperty] private string _totalDuplicatesLabel = "—";
    [ObservableProperty] private string _syncKpiSummary = "Connect a destination first — synchronization health appears after Connections succeeds.";

    public ObservableCollection<SyncErrorItem> SyncErrors { get; } = [];
    public ObservableCollection<SyncEntityStatusItem> EntityStatuses { get; } = [];

    [RelayCommand]
    private async Task RefreshSyncHealthAsync()
    {
        if (!_state.ConnectionsComplete)
        {
            ApplyDisconnectedSyncHealth();
            return;
        }

        try
        {
            var tenantId = _state.Profile.Target.TenantId;
            // A blank tenant id resets the panel to placeholders, then replaces the summary with a
            // tenant-specific message.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                ApplyDisconnectedSyncHealth();
                SyncKpiSummary = "Connections succeeded, but no tenant id is set yet — sync health needs a tenant.";
                return;
            }

            var health = new Core.Synchronization.Monitoring.SyncHealthService();
            var report = await health.EvaluateAsync(tenantId).ConfigureAwait(true);
            SyncHealthLevel = report.Level;
            SyncHealthLabel = report.Level switch
            {
                SyncHealthLevel.Healthy => "Healthy",
                SyncHealthLevel.Warning => "Warning",
                _ => "Critical"
            };
            LastSyncLabel = RelativeTimeFormatter.FormatAgo(report.LastSuccessfulSync);
            NextSyncLabel = RelativeTimeFormatter.FormatUntil(report.NextScheduledSync);

            var store = new Core.Synchronization.Infrastructure.SynchronizationCheckpointStore();
            var checkpoints = await store.ListAsync(tenantId).ConfigureAwait(true);
            // Totals are summed across every checkpoint the store returns for the tenant. Failures
            // appear only in the summary text, not in a label of their own.
            var processed = checkpoints.Sum(c => c.RecordsRetrieved);
            var inserted = checkpoints.Sum(c => c.RecordsInserted);
            var duplicates = checkpoints.Sum(c => c.DuplicatesPrevented);
            var failures = checkpoints.Sum(c => c.RecordsFailed);

            TotalProcessedLabel = processed.ToString("N0");
            TotalInsertedLabel = inserted.ToString("N0");
            TotalDuplicatesLabel = duplicates.ToString("N0");
            SyncKpiSummary = failures > 0
                ? $"{report.Message} · {failures:N0} record failure(s) logged."
                : report.Message;

            EntityStatuses.Clear();
            // A fixed list of four modules, so each module gets a row even without a checkpoint.
            // FirstOrDefault takes the first checkpoint when a module has several.
            foreach (var module in new[]
            {
                MigrationModule.ItemCodes,
                MigrationModule.SentInvoices,
                MigrationModule.ReceivedInvoices,
                MigrationModule.Receipts
            })
            {
                var checkpoint = checkpoints.FirstOrDefault(c => c.EntityType == module);
                // Healthy means a success less than 24 hours ago. A success 30 hours ago gives
                // "Stale". A missing checkpoint or a null success time gives "Pending" and "No
                // successful sync yet".
                var healthy = checkpoint?.LastSuccessfulUtc is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromHours(24);
                EntityStatuses.Add(new SyncEntityStatusItem(
                    module,
                    healthy ? "Healthy" : checkpoint?.LastSuccessfulUtc == null ? "Pending" : "Stale",
                    checkpoint?.LastSuccessfulUtc == null ? "No successful sync yet" : RelativeTimeFormatter.FormatAgo(checkpoint.LastSuccessfulUtc),
                    healthy));
            }

            SyncErrors.Clear();
            // At most one system-level error entry is added, and only when the report level is not
            // Healthy.
            if (report.Level != SyncHealthLevel.Healthy)
            {
                SyncErrors.Add(new SyncErrorItem(
                    SyncErrorCategory.System,
                    report.Message,
                    "Review connection settings, open Sync Jobs for details, or run a manual synchronization."));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Sync health refresh failed");
            SyncHealthLevel = SyncHealthLevel.Warning;
            SyncHealthLabel = "Unknown";
            // Any failure in either load lands here. The level is set to Warning with an "Unknown"
            // label, and the exception message is passed through the redactor before it is shown.
            SyncKpiSummary = "Could not load synchronization health: " + ConnectionStringRedactor.Redact(ex.Message);
        }
    }

    /// <summary>
    /// Restores every sync label and collection to its waiting state and also overwrites Status, so
    /// a disconnect replaces whatever message was showing.
    /// </summary>
    private void ApplyDisconnectedSyncHealth()
    {
        SyncHealthLevel = SyncHealthLevel.Warning;
        SyncHealthLabel = "Waiting";
        LastSyncLabel = "—";
        NextSyncLabel = "—";
        TotalProcessedLabel = "—";
        TotalInsertedLabel = "—";
        TotalDuplicatesLabel = "—";
        SyncKpiSummary = "Connect a destination first — synchronization health appears after Connections succeeds.";
        EntityStatuses.Clear();
        SyncErrors.Clear();
        Status = "Verify source and destination on Connections to unlock migration health and sync status.";
    }

    /// <summary>
    /// These navigation commands go straight to their page with no lock check. GoToRun is the one
    /// that checks the wizard lock first.
    /// </summary>
    [RelayCommand]
    private void GoToSynchronize() => _shell.NavigateTo(_shell.Synchronize);

    [RelayCommand]
    private void GoToSchedules() => _shell.NavigateTo(_shell.Schedules);

    [RelayCommand]
    private void GoToSyncJobs() => _shell.NavigateTo(_shell.SyncJobs);

    [RelayCommand]
    private void GoToConnections() => _shell.NavigateTo(_shell.Connections);

    [RelayCommand]
    private void GoToMapping() => _shell.NavigateTo(_shell.Mapping);

    /// <summary>
    /// The lock check goes through AppState.IsPageUnlocked with the Run page's title. When it's
    /// locked, the hint depends on OptionsReviewed and is also written to the activity stream as a
    /// "WRN" entry.
    /// </summary>
    [RelayCommand]
    private void GoToRun()
    {
        if (!_state.IsPageUnlocked(_shell.Run.Title))
        {
            Status = _state.OptionsReviewed
                ? "Run is still locked — complete Mapping, then Confirm options."
                : "Confirm options on the Options page first, then open Run to run preflight.";
            _state.AppendActivity("Wizard", Status, "WRN");
            return;
        }

        _shell.NavigateTo(_shell.Run);
    }

    [RelayCommand]
    private void GoNext()
    {
        var hint = MigrationLifecycle.NextPageHint(
            _state.PipelinePhase,
            _state.ConnectionsComplete,
            _state.MappingComplete,
            _state.OptionsReviewed,
            _state.PreflightPassed);

        PageViewModel target = hint switch
        {
            "Connections" => _shell.Connections,
            "Mapping" => _shell.Mapping,
            "Options" => _shell.Options,
            "Run" => _shell.Run,
            _ => _shell.CommandCenter
        };

        _shell.NavigateTo(target);
    }

    [ObservableProperty] private string _packagePath = string.Empty;

    [RelayCommand]
    private async Task ExportPackageAsync(CancellationToken cancellationToken)
    {
        try
        {
            var document = new MappingDocumentStore().FromProfile(_state.Profile);
            var package = MigrationPackageExporter.FromProfile(_state.Profile, document);
            PackagePath = await MigrationPackageExporter.ExportAsync(package, cancellationToken: cancellationToken);
            Status = "Package exported (no secrets): " + PackagePath;
            // The badge is set on this page only. RefreshLockBadges clears only "Locked" badges,
            // so "Packaged" stays until something else replaces it.
            Badge = "Packaged";
            _state.AppendActivity("Package", Status, "INF");
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Error(ex, "Package export failed.");
        }
    }

    [RelayCommand]
    private async Task ImportPackageAsync(CancellationToken cancellationToken)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import migration package",
            Filter = "Migration package (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var package = await MigrationPackageImporter.LoadAsync(dialog.FileName, cancellationToken);
            MigrationPackageImporter.ApplyToProfile(package, _state.Profile);
            // Resetting these two flags after the profile changes makes the wizard require options
            // review and preflight again. RefreshLockBadges below then re-locks the pages that
            // depend on them.
            _state.OptionsReviewed = false;
            _state.PreflightPassed = false;
            PackagePath = dialog.FileName;
            Status =
                $"Imported package '{package.DisplayName}' ({package.SelectedModules.Length} module(s)). " +
                "Secrets were not imported — open Mapping to review orgs, then Confirm options.";
            Badge = "Imported";
            _state.AppendActivity("Package", Status, "INF");
            RefreshLockBadges();
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Error(ex, "Package import failed.");
        }
    }

    [RelayCommand]
    private void OpenReportFolder()
    {
        // The folder is created first, so shell-opening a report directory that doesn't exist yet
        // still has a target. UseShellExecute must be true to open a folder path through the shell
        // on .NET.
        Directory.CreateDirectory(MigrationLog.ReportDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MigrationLog.ReportDirectory)
        {
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private void RefreshAssistant()
    {
        _state.Recommendations.Clear();
        var report = MigrationAssistant.Build(
            preflight: null,
            dataProfile: null,
            discovery: null,
            currentPhase: _state.PipelinePhase,
            settings: _state.Profile,
            hasResumableCheckpoint: false,
            telemetry: _state.Telemetry.Snapshot());
        foreach (var recommendation in report)
        {
            _state.Recommendations.Add(recommendation);
        }

        Status = $"{_state.Recommendations.Count} recommendation(s). None are applied automatically.";
        RefreshSteps();
    }

    [RelayCommand]
    private void ClearActivity()
    {
        _state.Activity.Clear();
        Status = "Activity stream cleared.";
    }

    private void RefreshSteps()
    {
        var currentIndex = MigrationLifecycle.IndexOf(_state.PipelinePhase);
        var isComplete = _state.PipelinePhase == MigrationPipelinePhase.Completed;

        for (var i = 0; i < Steps.Count; i++)
        {
            var step = Steps[i];
            if (step.Order == 12)
            {
                step.IsComplete = isComplete;
                step.IsCurrent = isComplete && currentIndex >= 10;
            }
            else
            {
                step.IsComplete = i < currentIndex || (isComplete && i <= 10);
                step.IsCurrent = i == currentIndex && !isComplete;
            }
        }

        // Raises the pass-through collections and the next-step label too, because nothing else
        // does when only the steps are refreshed.
        OnPropertyChanged(nameof(Recommendations));
        OnPropertyChanged(nameof(Activity));
        OnPropertyChanged(nameof(NextStepLabel));
    }

    /// <summary>
    /// Public entry point so code outside this class can re-apply lock badges after changing wizard
    /// state.
    /// </summary>
    public void RefreshNavigationLocks()
    {
        RefreshLockBadges();
    }

    private void RefreshLockBadges()
    {
        // Returns when the shell's page list is null or empty, as there are no badges to set yet.
        if (_shell.Pages == null || _shell.Pages.Count == 0)
        {
            return;
        }

        foreach (var page in _shell.Pages)
        {
            // These pages are always reachable. Only a leftover "Locked" badge is cleared, so
            // other badge text on them is kept.
            if (page is CommandCenterViewModel or LogsViewModel or SynchronizeViewModel or SchedulesViewModel or SyncJobsViewModel)
            {
                if (page.Badge == "Locked")
                {
                    page.Badge = string.Empty;
                }

                continue;
            }

            // For every other page, "Locked" follows IsPageUnlocked, and only a "Locked" badge is
            // ever removed, so badges such as "Imported" survive.
            if (!_state.IsPageUnlocked(page.Title))
            {
                page.Badge = "Locked";
            }
            else if (page.Badge == "Locked")
            {
                page.Badge = string.Empty;
            }
        }
    }

    /// <summary>
    /// Not tied to ErrorSlices' collection events. RefreshDashboard raises it explicitly after
    /// replacing the slices.
    /// </summary>
    public bool HasErrorSlices => ErrorSlices.Count > 0;

    private void EnsureDashboardTimer()
    {
        if (_refreshTimer != null)
        {
            return;
        }

        // Created once and reused. A DispatcherTimer ticks on the dispatcher thread, so the
        // handler can update bound collections directly.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refreshTimer.Tick += (_, _) =>
        {
            RefreshDashboard();
            // Persisting isn't awaited, so a slow store write never delays the next tick; the
            // persist method throttles itself.
            _ = PersistLiveSampleAsync();
        };
    }

    private void StartDashboardTimerIfNeeded()
    {
        EnsureDashboardTimer();
        // The timer runs while migrating or paused, or while LiveRun still has a run id. For
        // example, a Completed phase with a run id still set keeps it ticking.
        var active = _state.PipelinePhase is MigrationPipelinePhase.Migrating or MigrationPipelinePhase.Paused
            || !string.IsNullOrWhiteSpace(_state.LiveRun.RunId);
        if (active)
        {
            _refreshTimer!.Start();
        }
        else
        {
            _refreshTimer?.Stop();
        }
    }

    public async Task RefreshDashboardAsync()
    {
        try
        {
            await _analytics.EnsureInitializedAsync();
            var runs = await _analytics.ListRecentRunsAsync(20);
            RecentRuns.Clear();
            foreach (var run in runs)
            {
                RecentRuns.Add(run);
            }

            CachedPreviousRun = await _analytics.GetPreviousCompletedRunAsync(_state.LiveRun.RunId);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Analytics refresh failed.");
        }

        RefreshDashboard();
        StartDashboardTimerIfNeeded();
    }

    public void RefreshDashboard()
    {
        // Disconnected means no rebuild: the collections keep their last contents and only
        // HasMigrationData is cleared.
        if (!_state.ConnectionsComplete)
        {
            HasMigrationData = false;
            return;
        }

        var previousRun = CachedPreviousRun;
        // ThroughputPoints is used whenever it has points, which can be a selected historical
        // run's curve. Otherwise the live buffer is used.
        var throughput = ThroughputPoints.Count > 0 ? ThroughputPoints.ToList() : [.. _liveThroughput];
        var snapshot = MigrationIntelligenceAggregator.Build(_state, _state.LiveRun, throughput, previousRun, null, _state.Recommendations);
        HasMigrationData = snapshot.HasLiveRun || snapshot.Modules.Count > 0 || _state.PreflightPassed;
        IdleHint = HasMigrationData ? string.Empty : "Connected — run a migration (or dry-run) to populate KPIs, charts, and reconciliation.";
        InsightsEmptyHint = snapshot.Insights.Count == 0 ? "Insights appear after preflight, mapping, or a migration run." : string.Empty;
        HistoryEmptyHint = snapshot.Historical.Count == 0 ? "Complete a migration to unlock previous-run comparison from local SQLite." : string.Empty;
        HealthScore = snapshot.Health.Score;
        HealthBand = snapshot.Health.Band;
        HealthInterpretation = snapshot.Health.Interpretation;
        HealthSeverity = snapshot.Health.Severity;
        ProgressFraction = snapshot.ProgressFraction;
        // For example, fraction 0.425 with 850 of 2,000 processed gives "42.5% · 850 / 2,000". The
        // N0 grouping follows the current culture.
        ProgressLabel = HasMigrationData
            ? $"{snapshot.ProgressFraction * 100:0.#}% · {snapshot.Processed:N0} / {snapshot.Total:N0}"
            : "— · Run a migration to populate";
        ElapsedLabel = MigrationIntelligenceAggregator.FormatDuration(snapshot.Elapsed);
        EtaLabel = snapshot.Eta is { } eta ? MigrationIntelligenceAggregator.FormatDuration(eta) : "—";
        // Zero or negative speed shows "—" instead of "0/s".
        SpeedLabel = snapshot.RecordsPerSecond <= 0 ? "—" : $"{snapshot.RecordsPerSecond:0.#}/s";
        CurrentOperation = snapshot.CurrentOperation;
        CurrentModuleLabel = snapshot.CurrentModule;
        SourceTargetLabel = snapshot.SourceTargetLabel;
        MigrationStatusLabel = snapshot.StatusLabel;
        StartedAtLabel = snapshot.StartedAt is { } started
            ? $"Started {started.ToLocalTime():g} · Elapsed {MigrationIntelligenceAggregator.FormatDuration(snapshot.Elapsed)}"
            : "Not started";

        ReconciliationStatusLabel = snapshot.Reconciliation.StatusLabel;
        ReconciliationDetail = $"Source {snapshot.Reconciliation.SourceRecords:N0} · Target {snapshot.Reconciliation.TargetRecords:N0} · " +
                               $"Missing {snapshot.Reconciliation.Missing:N0} · Extra {snapshot.Reconciliation.Extra:N0} · " +
                               $"Mismatched {snapshot.Reconciliation.Mismatched:N0} · {snapshot.Reconciliation.ReconciliationPercent:0.#}% reconciled";
        ReconSource = snapshot.Reconciliation.SourceRecords;
        ReconTarget = snapshot.Reconciliation.TargetRecords;
        ReconMissing = snapshot.Reconciliation.Missing;
        ReconExtra = snapshot.Reconciliation.Extra;
        ReconMismatch = snapshot.Reconciliation.Mismatched;
        ReconciliationSeverity = snapshot.Reconciliation.Status switch
        {
            ReconciliationStatusKind.FullyReconciled => InsightSeverity.Healthy,
            ReconciliationStatusKind.PartiallyReconciled => InsightSeverity.Warning,
            ReconciliationStatusKind.RequiresAttention => InsightSeverity.Critical,
            _ => InsightSeverity.Information
        };

        Replace(ExecutiveKpis, snapshot.Kpis);
        // The module filter narrows the rows, stacked bars, error slices and the duplicate count
        // below. Succeeded, failed and skipped totals still come from the whole snapshot.
        var modules = FilterModule == "All"
            ? snapshot.Modules
            : [.. snapshot.Modules.Where(m => m.Title == FilterModule)];
        Replace(ModuleRows, modules);
        Replace(ModuleStackSegments, MigrationChartFactory.ModuleStackedBars(modules));

        var insightList = FilterSeverity == "All"
            ? snapshot.Insights
            : [.. snapshot.Insights.Where(i => i.Severity.ToString() == FilterSeverity)];
        Replace(Insights, insightList);
        // This assignment replaces the one made earlier in the method, so the hint the view shows
        // reflects the severity filter.
        InsightsEmptyHint = insightList.Count == 0
            ? FilterSeverity == "All"
                ? "Insights appear after preflight, mapping, or a migration run."
                : $"No {FilterSeverity.ToLowerInvariant()} insights for the current filters."
            : string.Empty;

        // Duplicates are summed over the filtered modules and clamped at zero before being passed
        // to the outcome chart.
        var outcomeSlices = MigrationChartFactory.OutcomeMix(
            snapshot.Succeeded,
            snapshot.Failed,
            snapshot.Skipped,
            Math.Max(0, modules.Sum(m => m.Duplicates)));
        // Zero-valued slices are dropped, so an outcome with no records takes no room in the
        // chart.
        Replace(OutcomeSlices, outcomeSlices.Where(s => s.Value > 0).ToList());
        Replace(ErrorSlices, MigrationChartFactory.ErrorByModule(modules));
        OnPropertyChanged(nameof(HasErrorSlices));
        Replace(HistoricalDeltas, snapshot.Historical);

        ReconciliationLines.Clear();
        foreach (var line in snapshot.Reconciliation.Lines)
        {
            ReconciliationLines.Add(line);
        }

        // A live sample is added only while speed is positive and no historical run is selected,
        // which keeps a selected run's curve on screen.
        if (snapshot.RecordsPerSecond > 0 && string.IsNullOrWhiteSpace(SelectedHistoricalRun?.Id))
        {
            _liveThroughput.Add(new ThroughputPoint(DateTimeOffset.UtcNow, snapshot.RecordsPerSecond, snapshot.Processed));
            // Oldest points are dropped first. 120 points cover about two minutes when the
            // one-second timer is the only caller, but event-driven refreshes add points too.
            while (_liveThroughput.Count > 120)
            {
                _liveThroughput.RemoveAt(0);
            }

            Replace(ThroughputPoints, _liveThroughput.ToList());
        }

        OnPropertyChanged(nameof(OutcomeSlices));
        OnPropertyChanged(nameof(ErrorSlices));
        OnPropertyChanged(nameof(ThroughputPoints));
        OnPropertyChanged(nameof(ModuleStackSegments));
    }

    /// <summary>
    /// A filter change rebuilds the dashboard straight away from the cached previous run, without
    /// reloading from the store.
    /// </summary>
    partial void OnFilterModuleChanged(string value) => RefreshDashboard();
    partial void OnFilterSeverityChanged(string value) => RefreshDashboard();
    /// <summary>
    /// The historical load isn't awaited. Its errors are logged inside RefreshHistoricalAsync.
    /// </summary>
    partial void OnSelectedHistoricalRunChanged(AnalyticsRunRecord? value) => _ = RefreshHistoricalAsync();

    private async Task RefreshHistoricalAsync()
    {
        // Clearing the selection returns here and leaves the historical curve in ThroughputPoints.
        // The next refresh with positive live speed replaces it with the live buffer.
        if (SelectedHistoricalRun == null)
        {
            return;
        }

        try
        {
            var samples = await _analytics.GetThroughputAsync(SelectedHistoricalRun.Id);
            Replace(ThroughputPoints, samples.Select(s => new ThroughputPoint(s.CapturedAtUtc, s.RecordsPerSecond, s.ProcessedCumulative)).ToList());
            // This refresh runs with the historical samples already in ThroughputPoints, so the
            // aggregator sees that run's curve. It does not reload RecentRuns, which would drop the selection.
            RefreshDashboard();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Historical throughput load failed.");
        }
    }

    private async Task PersistLiveSampleAsync()
    {
        var live = _state.LiveRun;
        if (string.IsNullOrWhiteSpace(live.RunId) || live.RecordsPerSecond <= 0)
        {
            return;
        }

        try
        {
            // The id is recorded before the await, so a tick that overlaps this one doesn't
            // register the same run a second time. Registration happens before the throttle check,
            // so it isn't delayed by it.
            if (!string.Equals(_activeAnalyticsRunId, live.RunId, StringComparison.Ordinal))
            {
                _activeAnalyticsRunId = live.RunId;
                await _analytics.StartRunAsync(ToRunRecord(live, "Migrating"));
            }

            // The throttle lets at most one sample through every three seconds. With one-second
            // ticks starting at t=0, writes happen at t=0, then t=3 or later, and the ticks in
            // between are skipped.
            if (DateTimeOffset.UtcNow - _lastThroughputPersist < TimeSpan.FromSeconds(3))
            {
                return;
            }

            _lastThroughputPersist = DateTimeOffset.UtcNow;
            await _analytics.UpdateRunAsync(ToRunRecord(live, live.Status));
            await _analytics.AddThroughputSampleAsync(new AnalyticsThroughputSample(
                live.RunId,
                DateTimeOffset.UtcNow,
                live.RecordsPerSecond,
                live.Processed,
                live.CurrentModule));

            foreach (var module in live.Modules)
            {
                // Each live module is upserted on every throttled write. Target count and
                // validation errors are taken from the succeeded and failed counts.
                await _analytics.UpsertModuleAsync(new AnalyticsModuleRecord(
                    RunId: live.RunId,
                    Module: module.Module.ToString(),
                    SourceCount: module.Total,
                    TargetCount: module.Succeeded,
                    Succeeded: module.Succeeded,
                    Failed: module.Failed,
                    Skipped: module.Skipped,
                    Duplicates: module.DuplicatesPrevented,
                    ValidationErrors: module.Failed,
                    DurationMs: (long)module.Elapsed.TotalMilliseconds));
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Analytics sample persist failed.");
        }
    }

    public async Task FinalizeAnalyticsRunAsync(string status, int healthScore)
    {
        var live = _state.LiveRun;
        if (string.IsNullOrWhiteSpace(live.RunId))
        {
            return;
        }

        try
        {
            // The final record overrides the end time, the duration (zero when the start time is
            // unknown) and the health score with the caller's values, in place of the current
            // HealthScore property.
            var record = ToRunRecord(live, status) with
            {
                EndedAtUtc = DateTimeOffset.UtcNow,
                DurationMs = live.StartedAtUtc is { } started ? (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds : 0,
                HealthScore = healthScore
            };
            await _analytics.UpdateRunAsync(record).ConfigureAwait(false);
            // Stored reconciliation lines are replaced only when the live run has some. Each line
            // is marked "FullyReconciled" or "RequiresAttention" from its Matches flag.
            if (live.Reconciliation.Count > 0)
            {
                var lines = live.Reconciliation.Select(l => new AnalyticsReconciliationLine(
                    live.RunId,
                    l.Module.ToString(),
                    l.Measure,
                    (double)l.Source,
                    (double)l.Target,
                    l.Matches,
                    l.Matches ? "FullyReconciled" : "RequiresAttention")).ToList();
                await _analytics.ReplaceReconciliationAsync(live.RunId, lines).ConfigureAwait(false);
            }

            // Trimming after each finalize keeps the store at the 50 most recent runs.
            await _analytics.TrimOldRunsAsync(50).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Analytics finalize failed.");
        }
    }

    /// <summary>
    /// Maps the live snapshot and profile into a run record with no end time. Duration is measured
    /// up to now, the mode and target type become fixed labels, and the health score is the current
    /// dashboard value.
    /// </summary>
    private AnalyticsRunRecord ToRunRecord(LiveRunSnapshot live, string status) => new(
        live.RunId ?? Guid.NewGuid().ToString("N"),
        live.StartedAtUtc ?? DateTimeOffset.UtcNow,
        null,
        status,
        _state.Profile.Source.Server,
        _state.Profile.Source.Database,
        _state.Profile.Api.UseSecureApi ? "SecureApi" : "Database",
        _state.Profile.Target.IsProductionTarget ? "Production" : "Testing",
        live.Total,
        live.Processed,
        live.Succeeded,
        live.Failed,
        live.Skipped,
        live.WarningCount,
        live.ErrorCount,
        live.StartedAtUtc is { } st ? (long)(DateTimeOffset.UtcNow - st).TotalMilliseconds : 0,
        HealthScore,
        _state.Profile.Name,
        live.CurrentModule,
        live.CurrentStage);

    /// <summary>
    /// Clears, then adds each item, so bound views see one reset followed by one add per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    [RelayCommand]
    private void DrillKpi(ExecutiveKpi? kpi)
    {
        if (kpi == null)
        {
            return;
        }

        switch (kpi.Key)
        {
            case "failed":
            case "validation":
                GoToRun();
                break;
            case "duplicates":
                GoToSynchronize();
                break;
            case "sourceVsTarget":
                GoToRun();
                break;
        }

        // Set after navigating, so this drill-down text replaces any lock message from GoToRun,
        // although that message's activity entry stays.
        Status = $"Drill-down: {kpi.Title} = {kpi.Value}";
    }

    [RelayCommand]
    private void DrillInsight(InsightItem? insight)
    {
        if (insight == null)
        {
            return;
        }

        if (insight.Severity is InsightSeverity.Warning or InsightSeverity.Critical)
        {
            GoToRun();
        }

        Status = insight.Title;
    }

}
