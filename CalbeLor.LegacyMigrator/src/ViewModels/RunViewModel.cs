/*
 * Drives the Run page through preflight, an optional dry-run estimate, the run itself, and the
 * follow-up commands for pause, stop, session status, checkpoint resume and report export. Every
 * step branches on Profile.Api.UseSecureApi: the database channel uses a MigrationRunner and local
 * checks, and the Secure Migration API channel uses an ApiMigrationClientAdapter session.
 * Preflight stores the loaded MigrationEnvironment in the shared AppState, and the estimate and
 * Start commands do nothing until that environment exists. Both channels send progress snapshots
 * to OnProgressChanged, which updates the module cards, counters and AppState telemetry on the WPF
 * dispatcher. _apiSessionId carries one API session from preflight or a resumed checkpoint into
 * the run and is cleared when the run ends, while _runner and _cancellation exist only during a
 * run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Logging;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Reporting;
using CalbeLor.LegacyMigrator.Core.Adapters;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Discovery;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Planning;
using CalbeLor.LegacyMigrator.Core.Profiling;
using CalbeLor.LegacyMigrator.Core.Security;
using CalbeLor.LegacyMigrator.Contracts;
using CalbeLor.LegacyMigrator.Core.Sessions;
using CalbeLor.LegacyMigrator.Core.Assistant;
using CalbeLor.LegacyMigrator.Core.Validation;
using CalbeLor.LegacyMigrator.Core.DryRun;
using Microsoft.Data.SqlClient;
using Serilog;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class RunViewModel : PageViewModel, IDisposable, IPageNavigationAware
{
    /// <summary>
    /// Shared application state: this class reads the profile from it and writes the environment,
    /// pipeline phase, live run record, telemetry and activity entries back to it.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// Used only to reach the Command Center, both to finalize analytics runs and to navigate to
    /// it.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Created fresh by StartAsync for each run, cancelled by StopAsync or Dispose, and disposed
    /// and set to null in StartAsync's finally block.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set only for database-channel runs in StartDbToDbAsync. It stays null during API runs, so
    /// TogglePause does nothing on that channel.
    /// </summary>
    private MigrationRunner? _runner;
    /// <summary>
    /// Result of the most recent run, built by the runner or assembled by StartApiAsync.
    /// WriteReportAsync writes nothing while it is null.
    /// </summary>
    private MigrationRunResult? _lastResult;
    /// <summary>
    /// Reused by preflight, the estimate and StartApiAsync in place of creating a new server
    /// session. ResumeCheckpoint sets it to a checkpoint's RunId, and StartAsync's finally block
    /// clears it.
    /// </summary>
    private Guid? _apiSessionId;

    /// <summary>One card per module.</summary>
    public ObservableCollection<ModuleCard> Cards { get; } = [];

    /// <summary>Results of the last preflight — surfaced without needing to expand anything.</summary>
    public ObservableCollection<PreflightCheck> PreflightChecks { get; } = [];

    /// <summary>Source-versus-destination counts, filled in once a run finishes.</summary>
    public ObservableCollection<ReconciliationLine> Reconciliation { get; } = [];

    /// <summary>Recently run migrations, so a run that aborted part-way can be picked up where it stopped.</summary>
    public ObservableCollection<RecentCheckpointItem> RecentRuns { get; } = [];

    /// <summary>
    /// The single status line of the page. Nearly every command overwrites it, so the last step to
    /// run decides what is shown.
    /// </summary>
    [ObservableProperty]
    public partial string Status { get; set; } = "Configure the connections, confirm the mapping, then run preflight.";

    /// <summary>
    /// True while preflight or the dry-run estimate is in progress; StartAsync returns at once
    /// while it is set.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPreparing { get; set; }

    /// <summary>
    /// True from the moment StartAsync commits to a run until its finally block. It blocks a second
    /// start and keeps RefreshPreflightAggregates from overwriting the live error counts.
    /// </summary>
    [ObservableProperty]
    public partial bool IsRunning { get; set; }

    /// <summary>
    /// Copied from the runner after TogglePause and from each progress snapshot.
    /// </summary>
    [ObservableProperty]
    public partial bool IsPaused { get; set; }

    /// <summary>
    /// Turned off at the start of preflight, during a run and on resume, and turned on by a passing
    /// preflight or after an API run. StartAsync itself checks Environment, IsRunning and
    /// IsPreparing.
    /// </summary>
    [ObservableProperty]
    public partial bool CanStart { get; set; }

    [ObservableProperty]
    public partial double OverallFraction { get; set; }

    /// <summary>
    /// Outside a run this holds the preflight blocked count; during a run it holds the Errors value
    /// of each snapshot.
    /// </summary>
    [ObservableProperty]
    public partial int ErrorCount { get; set; }

    /// <summary>
    /// Outside a run this holds the preflight warning count; during a run it holds the Warnings
    /// value of each snapshot.
    /// </summary>
    [ObservableProperty]
    public partial int WarningCount { get; set; }

    /// <summary>
    /// Shows a dash until the run timer first ticks, and after that text such as "02m 05s" from
    /// UpdateElapsed.
    /// </summary>
    [ObservableProperty]
    public partial string Elapsed { get; set; } = "—";

    /// <summary>
    /// Path of the failures CSV from the last WriteReportAsync; OpenLatestReport opens this file.
    /// </summary>
    [ObservableProperty]
    public partial string ReportPath { get; set; } = string.Empty;

    /// <summary>
    /// The readiness score as a fraction, for example an OverallPercent of 87.5 gives 0.875.
    /// </summary>
    [ObservableProperty]
    public partial double ReadinessFraction { get; set; }

    [ObservableProperty]
    public partial string ReadinessSummary { get; set; } = "Run preflight to calculate Migration Readiness.";

    [ObservableProperty]
    public partial string DataQualitySummary { get; set; } = "—";

    [ObservableProperty]
    public partial string MappingCoverageSummary { get; set; } = "—";

    /// <summary>
    /// Holds at most three scorer recommendations joined by bullets, or an empty string when there
    /// are none.
    /// </summary>
    [ObservableProperty]
    public partial string RecommendationsSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DryRunEstimateSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PreviewSummary { get; set; } = string.Empty;

    /// <summary>
    /// Recomputed from PreflightChecks by RefreshPreflightAggregates, together with the warning and
    /// passed counts below.
    /// </summary>
    [ObservableProperty]
    public partial int PreflightBlockedCount { get; set; }

    [ObservableProperty]
    public partial int PreflightWarningCount { get; set; }

    [ObservableProperty]
    public partial int PreflightPassedCount { get; set; }

    /// <summary>
    /// Filled only by FinishAsync once reconciliation succeeds or fails on the database channel.
    /// </summary>
    [ObservableProperty]
    public partial string ReconciliationSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string IssuesSummary { get; set; } = string.Empty;

    /// <summary>Quarantine findings of the last run, worst first, shown on screen without needing the CSV.</summary>
    public ObservableCollection<MigrationIssue> LatestIssues { get; } = [];

    /// <summary>Everything <see cref="LatestIssues"/> holds, or only the severity asked for.</summary>
    public ObservableCollection<MigrationIssue> FilteredIssues { get; } = [];

    /// <summary>
    /// These strings must match the arms of the switch in ApplyIssueFilter; any other value,
    /// including "All", shows every issue.
    /// </summary>
    public string[] IssueFilterOptions { get; } = ["All", "Errors", "Warnings", "Information"];

    /// <summary>
    /// Changing this value triggers the generated OnSelectedIssueFilterChanged hook, which rebuilds
    /// FilteredIssues.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedIssueFilter { get; set; } = "All";

    public RunViewModel(AppState state, ShellViewModel shell)
        : base("Run", "M8 5 L19 12 L8 19 Z")
    {
        _state = state;
        _shell = shell;
        // Adds one card for every MigrationModule value, which is why Cards.First in
        // OnProgressChanged always finds a card for any module a snapshot reports.
        foreach (var module in Enum.GetValues<MigrationModule>())
            Cards.Add(new ModuleCard(module));

        // PipelinePhaseLabel is computed from AppState, so a phase change there is passed on as a
        // change of the label so bindings refresh.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.PipelinePhase))
                OnPropertyChanged(nameof(PipelinePhaseLabel));
        };
    }

    public AppState State => _state;

    /// <summary>Explicit channel + destination line for Run.</summary>
    public string MigrationChannelSummary
    {
        get
        {
            // When the API channel is off, the destination text depends on whether the target uses
            // a direct connection or the platform registry.
            if (!_state.Profile.Api.UseSecureApi)
            {
                return _state.Profile.Target.UseDirectConnection
                    ? "Destination: Tenant database (direct connection)"
                    : "Destination: Tenant database (platform registry)";
            }

            return "Destination: Secure Migration API (HTTPS batches)";
        }
    }

    /// <summary>
    /// Computed from the profile without change notification, so OnNavigatedTo raises the change by
    /// hand.
    /// </summary>
    public bool IsApiChannel => _state.Profile.Api.UseSecureApi;

    /// <summary>
    /// The profile can be edited on other pages, so both computed channel properties are re-raised
    /// each time this page is shown.
    /// </summary>
    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(IsApiChannel));
        OnPropertyChanged(nameof(MigrationChannelSummary));
    }

    public string PipelinePhaseLabel => _state.PipelinePhase.ToString();

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancels any run in progress before releasing resources; StartAsync's finally block then
        // finds _cancellation null and skips its own dispose.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
        _runner?.Dispose();
        _runner = null;
    }

    [RelayCommand]
    private async Task PreflightAsync(CancellationToken cancellationToken)
    {
        IsPreparing = true;
        CanStart = false;
        // The badge is cleared so that the Blocked test near the end of the database branch sees
        // only a Blocked set during this preflight.
        Badge = string.Empty;
        PreflightChecks.Clear();
        // The channel may have changed since navigation, so the destination line is refreshed
        // before the work starts.
        OnPropertyChanged(nameof(MigrationChannelSummary));
        Status = _state.Profile.Api.UseSecureApi
            ? "API channel: loading source schema and calling Migration API..."
            : "Database channel: loading schemas and reference data...";
        try
        {
            if (_state.Profile.Api.UseSecureApi)
            {
                // Without an API key nothing else is tried; IsPreparing is still reset by the
                // finally block.
                if (string.IsNullOrWhiteSpace(_state.Profile.Api.ApiKey))
                {
                    Status = "Enter a Migration API key on the Connections page and run Handshake first.";
                    return;
                }
                // On this channel only the source side is loaded locally; the environment is
                // stored in AppState so the estimate and Start can use it.
                var environment = await MigrationEnvironment.LoadSourceForApiClientAsync(_state.Profile, cancellationToken).ConfigureAwait(true);
                _state.Environment = environment;
                // The client is disposed when the API branch returns.
                using var client = new ApiMigrationClientAdapter();
                var handshake = await client.HandshakeAsync(_state.Profile, cancellationToken).ConfigureAwait(true);
                // An incompatible handshake stops preflight and shows the server's messages joined
                // by spaces.
                if (!handshake.Compatible)
                {
                    Status = string.Join(" ", handshake.Messages);
                    Badge = "Blocked";
                    return;
                }
                // The tenant reported by the handshake is written into the profile; the production
                // confirmation dialog later shows this TenantId.
                _state.Profile.Target.TenantId = handshake.TenantId;
                // A session set by an earlier preflight or a resumed checkpoint is kept, so the
                // resumed session is the one the run continues.
                var session = _apiSessionId ?? (await client.CreateSessionAsync(_state.Profile, cancellationToken).ConfigureAwait(true)).MigrationId;
                // The server preflight runs against the reused or newly created session and the
                // source environment loaded above.
                var report = await client.PreflightAsync(_state.Profile, session, environment, cancellationToken)
                    .ConfigureAwait(true);
                // Status strings are mapped without regard to case: "blocked" becomes Blocked,
                // "WARNING" becomes Warning, and any other text becomes Passed. Null Details
                // become an empty list.
                foreach (var check in report.Checks)
                {
                    PreflightChecks.Add(new PreflightCheck(
                        check.Name,
                        check.Status.Equals("Blocked", StringComparison.OrdinalIgnoreCase)
                            ? PreflightStatus.Blocked
                            : check.Status.Equals("Warning", StringComparison.OrdinalIgnoreCase)
                                ? PreflightStatus.Warning
                                : PreflightStatus.Passed,
                        check.Message,
                        check.Details ?? []));
                }
                RefreshPreflightAggregates();
                // This can still be turned off by ApplyReadinessAsync below if the readiness score
                // blocks execution.
                CanStart = report.CanProceed;
                Status = report.CanProceed
                    ? $"API preflight passed. Estimated {report.EstimatedRecordCount:N0} record(s). Session {session:D}."
                    : $"API preflight blocked with {report.BlockingIssues.Count} issue(s).";
                Badge = report.CanProceed ? "Ready" : "Blocked";
                // The session is kept so that the estimate and Start continue with this same
                // session.
                _apiSessionId = session;
                // Recent runs load before readiness because MigrationAssistant.Build is told
                // whether any exist.
                await LoadRecentRunsAsync(cancellationToken).ConfigureAwait(true);
                // The API report is converted to a local PreflightReport so the same scorer runs
                // on both channels.
                await ApplyReadinessAsync(environment, ToLocalPreflight(report), cancellationToken).ConfigureAwait(true);
                return;
            }

            // The database channel loads both source and target schemas and reference data.
            var dbEnvironment = await MigrationEnvironment.LoadAsync(_state.Profile, cancellationToken).ConfigureAwait(true);
            _state.Environment = dbEnvironment;
            Status = "Running preflight checks...";
            var localReport = await PreflightValidator.RunAsync(_state.Profile, dbEnvironment, cancellationToken).ConfigureAwait(true);

            foreach (var check in localReport.Checks)
                PreflightChecks.Add(check);
            RefreshPreflightAggregates();

            // Selected modules are reset to Pending with stage "Ready" and the others to Skipped.
            // Total comes from the preflight source counts, or 0 when the module has no entry.
            foreach (var card in Cards)
                card.Update(new ModuleProgress
                {
                    Module = card.Module,
                    State = _state.Profile.Options.SelectedModules.Contains(card.Module) ? ModuleState.Pending : ModuleState.Skipped,
                    Stage = _state.Profile.Options.SelectedModules.Contains(card.Module) ? "Ready" : "Not selected",
                    Total = localReport.SourceCounts.TryGetValue(card.Module, out var count) ? count : 0,
                });

            await LoadRecentRunsAsync(cancellationToken).ConfigureAwait(true);
            await ApplyReadinessAsync(dbEnvironment, localReport, cancellationToken).ConfigureAwait(true);

            // A blocking preflight overrides whatever readiness set, so Start stays off.
            if (!localReport.CanProceed)
            {
                CanStart = false;
                Status = $"Preflight found {localReport.BlockedCount} blocking issue(s). Fix them before starting.";
                Badge = "Blocked";
                return;
            }

            // CanStart and Badge were cleared at the start and readiness may have set Blocked; only
            // a badge still not Blocked turns Start back on.
            if (Badge != "Blocked")
            {
                // Example: 2 warnings, 12,345 documents and ReadinessFraction 0.875 produce "...2
                // warning(s). 12,345 document(s). Readiness 87.5%."
                CanStart = true;
                Status = $"Preflight passed with {localReport.WarningCount} warning(s). {localReport.TotalDocuments:N0} document(s). Readiness {ReadinessFraction * 100:0.#}%.";
                Badge = "Ready";
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqlException)
        {
            // The message is redacted because exceptions on this path can carry connection string
            // text.
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Error(ex, "Preflight failed.");
        }
        finally
        {
            IsPreparing = false;
        }
    }

    /// <summary>
    /// Runs source discovery and data profiling independently, scores readiness, publishes it to
    /// AppState and can only block Start, never enable it.
    /// </summary>
    private async Task ApplyReadinessAsync(
        MigrationEnvironment environment,
        PreflightReport preflight,
        CancellationToken cancellationToken)
    {
        Status = "Discovering source and profiling data quality...";
        SourceDiscoveryReport? discovery = null;
        DataProfileReport? profile = null;
        try
        {
            // Discovery is limited to the modules selected in the profile.
            discovery = await SourceDiscoveryService.DiscoverAsync(environment.SourceConnectionString, _state.Profile.Options.SelectedModules, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failure of either step is logged and readiness is scored with that input left
            // null.
            Log.Warning(ex, "Source discovery failed; readiness will omit discovery metrics.");
        }

        try
        {
            profile = await DataProfiler.ProfileAsync(_state.Profile, environment.SourceConnectionString, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Data profiling failed; readiness will omit profile metrics.");
        }

        // The scorer takes discovery and profile as nullable inputs, so a partial result still
        // produces a score.
        var score = MigrationReadinessScorer.Score(preflight, profile, discovery);
        // Example: OverallPercent 72.25 gives a fraction of 0.7225 and a summary reading "72.3%".
        ReadinessFraction = score.OverallPercent / 100.0;
        ReadinessSummary = $"Migration Readiness {score.OverallPercent:0.#}% — " + (score.CanExecute ? "ready to execute" : "blocked");
        DataQualitySummary = $"{score.DataQualityPercent:0.#}%";
        MappingCoverageSummary = $"{score.MappingCoveragePercent:0.#}%";
        RecommendationsSummary = score.Recommendations.Count == 0
            ? string.Empty
            : string.Join(" • ", score.Recommendations.Take(3));
        // The phase becomes Ready when the score allows execution and Validating otherwise, before
        // the assistant is built with that phase.
        _state.PipelinePhase = score.CanExecute ? MigrationPipelinePhase.Ready : MigrationPipelinePhase.Validating;
        // The assistant receives whether any recent runs exist and a telemetry snapshot, alongside
        // the preflight, profile and discovery results.
        var assistantRecommendations = MigrationAssistant.Build(
            preflight,
            profile,
            discovery,
            _state.PipelinePhase,
            _state.Profile,
            RecentRuns.Count > 0,
            _state.Telemetry.Snapshot());
        _state.PublishReadiness(ReadinessFraction, ReadinessSummary, score.CanExecute, assistantRecommendations);
        if (!score.CanExecute)
        {
            CanStart = false;
            Badge = "Blocked";
            // Only the first blocking reason is shown; when there are none, the status set earlier
            // is left as it is.
            if (score.BlockingReasons.Count > 0)
                Status = score.BlockingReasons[0];
        }
    }

    /// <summary>
    /// Uses the same case-insensitive status mapping as the API branch of preflight. The API report
    /// has no per-module counts, so the source-count dictionary is empty.
    /// </summary>
    private static PreflightReport ToLocalPreflight(MigrationPreflightReportDto report)
    {
        var checks = report.Checks.Select(check => new PreflightCheck(
            check.Name,
            check.Status.Equals("Blocked", StringComparison.OrdinalIgnoreCase)
                ? PreflightStatus.Blocked
                : check.Status.Equals("Warning", StringComparison.OrdinalIgnoreCase)
                    ? PreflightStatus.Warning
                    : PreflightStatus.Passed,
            check.Message,
            check.Details ?? [])).ToList();
        return new PreflightReport(checks, new Dictionary<MigrationModule, long>());
    }

    private void RefreshPreflightAggregates()
    {
        PreflightBlockedCount = PreflightChecks.Count(c => c.Status == PreflightStatus.Blocked);
        PreflightWarningCount = PreflightChecks.Count(c => c.Status == PreflightStatus.Warning);
        PreflightPassedCount = PreflightChecks.Count(c => c.Status == PreflightStatus.Passed);
        // During a run, ErrorCount and WarningCount belong to the progress snapshots, so preflight
        // totals do not replace them.
        if (!IsRunning)
        {
            ErrorCount = PreflightBlockedCount;
            WarningCount = PreflightWarningCount;
        }
    }

    [RelayCommand]
    private async Task EstimateDryRunAsync(CancellationToken cancellationToken)
    {
        var environment = _state.Environment;
        // Without a preflight there is no environment, and the estimate needs one on both
        // channels.
        if (environment is null)
        {
            Status = "Run preflight first so the environment is loaded.";
            return;
        }
        // The estimate switches the shared profile to dry run, so it does not start during a run.
        if (IsRunning)
            return;

        IsPreparing = true;
        // Earlier estimate texts are cleared so a failed estimate never leaves stale numbers on
        // screen.
        DryRunEstimateSummary = string.Empty;
        PreviewSummary = string.Empty;
        try
        {
            // The mapping document is saved under the profile name before estimating. A save
            // failure is only logged and the estimate still runs.
            await new MappingDocumentStore().SaveAsync(
                new MappingDocumentStore().FromProfile(_state.Profile),
                _state.Profile.Name,
                cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Mapping document save failed.");
        }

        try
        {
            // The API branch runs a fresh server preflight and reports only its record and batch
            // estimates, not create, skip or error counts.
            if (_state.Profile.Api.UseSecureApi)
            {
                using var client = new ApiMigrationClientAdapter();
                // The session is reused or created and then kept, so Start continues with the same
                // server session.
                var session = _apiSessionId ?? (await client.CreateSessionAsync(_state.Profile, cancellationToken).ConfigureAwait(true)).MigrationId;
                _apiSessionId = session;
                var report = await client.PreflightAsync(_state.Profile, session, environment, cancellationToken).ConfigureAwait(true);
                DryRunEstimateSummary =
                    $"API session estimate ≈ {report.EstimatedRecordCount:N0} record(s) / {report.EstimatedBatchCount:N0} batch(es). " +
                    "Full create/skip/error counts require Start with Dry run enabled.";
                Status = report.CanProceed
                    ? "API dry-run estimate ready. Enable Dry run on Options, then Start to simulate uploads."
                    : "API preflight is blocked — resolve issues before estimating a dry run.";
                // The badge is "Review" rather than "Ready", since this branch gives no per-record
                // outcome.
                Badge = report.CanProceed ? "Review" : "Blocked";
                return;
            }

            Status = "Running local dry-run estimate (no target writes)...";
            // The profile's DryRun flag is forced on for the estimate, and the inner finally
            // restores the previous value even when the estimate throws.
            var wasDryRun = _state.Profile.Options.DryRun;
            _state.Profile.Options.DryRun = true;
            try
            {
                // Up to 8 previews are requested, but only the first 5 are shown in
                // PreviewSummary.
                var (summary, previews) = await DryRunEstimator.EstimateAsync(
                    _state.Profile,
                    environment,
                    previewLimit: 8,
                    cancellationToken: cancellationToken).ConfigureAwait(true);
                DryRunEstimateSummary =
                    $"Creates {summary.ExpectedCreates:N0} · Skips {summary.ExpectedSkips:N0} · " +
                    $"Errors {summary.ExpectedErrors:N0} · ~{summary.EstimatedBytes:N0} bytes";
                // Example of the preview text: "Customers:Create | Orders:Skip".
                PreviewSummary = previews.Count == 0
                    ? string.Empty
                    : string.Join(" | ", previews.Take(5).Select(p => $"{p.Module}:{p.Outcome}"));
                Status = "Dry-run estimate complete. Review the summary before production execution.";
                // Any expected error turns the badge to Review instead of Ready.
                Badge = summary.ExpectedErrors > 0 ? "Review" : "Ready";
            }
            finally
            {
                _state.Profile.Options.DryRun = wasDryRun;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqlException)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Error(ex, "Dry-run estimate failed.");
        }
        finally
        {
            IsPreparing = false;
        }
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        var environment = _state.Environment;
        // A preflight or estimate in progress can hold the profile's Dry run option switched on.
        if (environment is null || IsRunning || IsPreparing)
            return;

        // The production test differs by channel: the API target environment setting, or the
        // target's own production flag for the database channel.
        var isProduction = _state.Profile.Api.UseSecureApi
            ? _state.Profile.Api.TargetEnvironment == MigrationClientEnvironment.Production
            : _state.Profile.Target.IsProductionTarget;
        if (isProduction)
        {
            // The dialog is owned by the main window when one exists, so it opens modal over the
            // application.
            var confirm = new Views.ProductionConfirmDialog(
                _state.Profile.Target.TenantId,
                requiredPhrase: "MIGRATE PRODUCTION",
                dryRunActive: _state.Profile.Options.DryRun)
            {
                Owner = Application.Current?.MainWindow
            };
            // ShowDialog returns a nullable bool, so both false and null count as declined.
            if (confirm.ShowDialog() != true || confirm.WasCancelled)
            {
                Status = "Production migration was not started.";
                return;
            }

            // The phrase is checked again here, trimmed but case-sensitive: " MIGRATE PRODUCTION "
            // passes and "migrate production" fails.
            if (!string.Equals(confirm.TypedPhrase?.Trim(), "MIGRATE PRODUCTION", StringComparison.Ordinal))
            {
                Status = "Production migration was not started — type MIGRATE PRODUCTION exactly when prompted.";
                return;
            }
        }

        // A new token source for every run; StopAsync and Dispose cancel it.
        _cancellation = new CancellationTokenSource();
        IsRunning = true;
        CanStart = false;
        // The outputs of the previous run are cleared before any new progress can arrive.
        LatestIssues.Clear();
        FilteredIssues.Clear();
        IssuesSummary = string.Empty;
        Reconciliation.Clear();
        ReconciliationSummary = string.Empty;
        ReportPath = string.Empty;
        Badge = "Running";
        // The live run record is reset and then given a 32-hex-digit id ("N" format), a UTC start
        // time and a status that depends on dry run.
        _state.ResetLiveRun();
        _state.LiveRun.RunId = Guid.NewGuid().ToString("N");
        _state.LiveRun.StartedAtUtc = DateTimeOffset.UtcNow;
        _state.LiveRun.Status = _state.Profile.Options.DryRun ? "DryRun" : "Migrating";
        OnPropertyChanged(nameof(PipelinePhaseLabel));
        // The phase becomes DryRun or Migrating; the AppState handler from the constructor raises
        // PipelinePhaseLabel again after this change.
        _state.PipelinePhase = _state.Profile.Options.DryRun
            ? MigrationPipelinePhase.DryRun
            : MigrationPipelinePhase.Migrating;

        var stopwatch = Stopwatch.StartNew();
        // System.Threading.Timer fires on a pool thread every 500 ms after an initial 500 ms
        // delay. UpdateElapsed marshals to the dispatcher, and the using statement stops the timer
        // when StartAsync exits.
        using var ticker = new Timer(_ => UpdateElapsed(stopwatch), null, 500, 500);

        try
        {
            if (_state.Profile.Api.UseSecureApi)
            {
                // The API run ends with its own CloseRun call, so after it returns only the
                // finally block remains.
                await StartApiAsync(environment, stopwatch).ConfigureAwait(true);
                return;
            }

            // The database run closes its phase inside FinishAsync.
            await StartDbToDbAsync(environment).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // This path is reached when StopAsync or Dispose cancels the token that the runner or
            // API client observes.
            Status = "The run was stopped. Everything already committed is safe, and a resumed run will skip it.";
            Badge = "Stopped";
            CloseRun(MigrationPipelinePhase.Cancelled);
        }
        catch (Exception ex)
        {
            // Any other failure is redacted, logged and closed as a Failed phase.
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Badge = "Failed";
            Log.Error(ex, "Migration failed.");
            CloseRun(MigrationPipelinePhase.Failed);
        }
        finally
        {
            stopwatch.Stop();
            // One last elapsed update after the stopwatch stops, so the shown time matches the
            // final duration.
            UpdateElapsed(stopwatch);
            if (_runner is not null)
            {
                // The handler is detached before disposal so no late progress event reaches this
                // view model.
                _runner.ProgressChanged -= OnProgressChanged;
                _runner.Dispose();
                _runner = null;
            }
            // _cancellation is null here only when Dispose has already cancelled and released it;
            // IsRunning blocks a second start from replacing it first.
            _cancellation?.Dispose();
            // Together with IsRunning and IsPaused, this returns the page to an idle state.
            _cancellation = null;
            IsRunning = false;
            IsPaused = false;
            // The API session is cleared, so the next preflight creates a new session unless a
            // checkpoint is resumed first.
            _apiSessionId = null;
        }
    }

    private async Task StartDbToDbAsync(MigrationEnvironment environment)
    {
        // A new runner for every database run; StartAsync's finally block disposes it.
        _runner = new MigrationRunner();
        _runner.ProgressChanged += OnProgressChanged;
        Status = _state.Profile.Options.DryRun ? "Dry run in progress. Nothing is being written." : "Migration in progress.";
        // The null-forgiving operator holds because StartAsync created _cancellation just before
        // calling this method.
        var result = await _runner.RunAsync(_state.Profile, environment, _cancellation!.Token).ConfigureAwait(true);
        _lastResult = result;
        await FinishAsync(result, environment).ConfigureAwait(true);
    }

    /// <summary>
    /// Runs an API session to its end, builds a MigrationRunResult from the cards, then fetches a
    /// dry-run estimate or verification and closes the run phase.
    /// </summary>
    private async Task StartApiAsync(MigrationEnvironment environment, Stopwatch stopwatch)
    {
        Status = _state.Profile.Options.DryRun
            ? "API dry run in progress. Nothing is being written on the server."
            : "API migration in progress.";
        using var client = new ApiMigrationClientAdapter();
        // Reuses the session from preflight or a resumed checkpoint, otherwise creates one and
        // keeps its id.
        var migrationId = _apiSessionId
            ?? (await client.CreateSessionAsync(_state.Profile, _cancellation!.Token).ConfigureAwait(true)).MigrationId;
        _apiSessionId = migrationId;

        // Progress<T> posts its callback to the context captured when it is created. The callback
        // also uses Invoke on the dispatcher, and calls the handler directly when no Application
        // is running.
        var progress = new Progress<MigrationProgressSnapshot>(snapshot =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                OnProgressChanged(null, snapshot);
                return;
            }

            dispatcher.Invoke(() => OnProgressChanged(null, snapshot));
        });
        var session = await client.RunAsync(
            _state.Profile,
            environment,
            migrationId,
            progress,
            _cancellation?.Token ?? CancellationToken.None).ConfigureAwait(true);

        // The adapter exposes the issues of the run it just finished; they are read only after
        // RunAsync returns.
        var issues = client.LastRunIssues;
        // The API path has no runner result, so one is built from the current card progress and
        // the client issues. It is marked not cancelled and without error, and TotalIssues equals
        // the issue count.
        _lastResult = new MigrationRunResult(
            migrationId,
            Cards.Select(c => c.Progress).ToList(),
            issues,
            WasCancelled: false,
            Error: null,
            stopwatch.Elapsed,
            issues.Count);
        PublishLatestIssues(_lastResult);
        // A dry run asks the server for its estimate. If that fails, the status falls back to the
        // session's succeeded and failed counts.
        if (_state.Profile.Options.DryRun)
        {
            try
            {
                var estimate = await client.GetDryRunEstimateAsync(_state.Profile, migrationId, _cancellation?.Token ?? CancellationToken.None).ConfigureAwait(true);
                Status = $"API dry run estimate: {estimate.ExpectedCreates:N0} creates, {estimate.ExpectedSkips:N0} skips, {estimate.ExpectedErrors:N0} errors, " +
                         $"~{estimate.EstimatedBytes:N0} bytes.";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Dry-run estimate retrieval failed.");
                Status = $"API dry run {session.Status}. Succeeded {session.SuccessfulRecords:N0}, failed {session.FailedRecords:N0}.";
            }
        }
        else
        {
            // This summary stays on screen when verification fails, since the catch below only
            // logs.
            Status = $"API migration {session.Status}. Succeeded {session.SuccessfulRecords:N0}, failed {session.FailedRecords:N0}.";
            try
            {
                var verification = await client.VerifyAsync(_state.Profile, migrationId, _cancellation?.Token ?? CancellationToken.None).ConfigureAwait(true);
                // Verification replaces any reconciliation lines with the server's source and
                // target values per module and metric.
                Reconciliation.Clear();
                foreach (var line in verification.Lines)
                    Reconciliation.Add(new ReconciliationLine(line.Module, line.Metric, line.SourceValue, line.TargetValue));

                Status = $"{verification.Outcome}. Succeeded {session.SuccessfulRecords:N0}, failed {session.FailedRecords:N0}.";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "API verify failed after finalize.");
            }
        }

        // The session's final status sets the phase, as on Stop; a dry run stays in DryRun, like
        // a database dry run.
        CloseRun(_state.Profile.Options.DryRun ? MigrationPipelinePhase.DryRun : session.Status switch
        {
            MigrationSessionStatus.Completed => MigrationPipelinePhase.Completed,
            MigrationSessionStatus.Cancelled => MigrationPipelinePhase.Cancelled,
            MigrationSessionStatus.CompletedWithMismatch => MigrationPipelinePhase.PartiallyCompleted,
            _ => MigrationPipelinePhase.Failed
        });
        // The badge shows the session status enum name, such as "Completed" or "Cancelled".
        Badge = session.Status.ToString();
        // Start is turned back on right away, without another preflight.
        CanStart = true;
        UpdateElapsed(stopwatch);
    }

    /// <summary>Sets a finished run's phase and closes its analytics record under that phase's name.</summary>
    private void CloseRun(MigrationPipelinePhase phase)
    {
        _state.PipelinePhase = phase;
        // Fire-and-forget: the analytics record is closed with the phase name and the Command
        // Center's current health score, and the call is not awaited.
        _ = _shell.CommandCenter.FinalizeAnalyticsRunAsync(phase.ToString(), _shell.CommandCenter.HealthScore);
    }

    [RelayCommand]
    private void TogglePause()
    {
        // Only database runs have a runner, so this command does nothing on the API channel or
        // when idle.
        if (_runner is null)
            return;

        if (IsPaused)
        {
            _runner.Resume();
            Status = "Resumed.";
        }
        else
        {
            _runner.Pause();
            // Pausing is requested rather than immediate; IsPaused reads the runner's own state
            // just after.
            Status = "Pausing at the end of the current batch.";
        }
        // The flag is read back from the runner instead of inverted, so the UI follows the
        // runner's actual state.
        IsPaused = _runner.IsPaused;
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // A paused runner is resumed before cancelling, so stopping does not also need a separate
        // resume by the user.
        _runner?.Resume();
        // _cancellation is null when no run is in progress; cancelling it drives StartAsync into
        // its OperationCanceledException handler.
        if (_cancellation is not null)
            await _cancellation.CancelAsync().ConfigureAwait(true);

        Status = "Stopping...";

        // On the API channel the server session is cancelled too, using CancellationToken.None so
        // this cancel is not itself cancelled.
        if (_state.Profile.Api.UseSecureApi && _apiSessionId is { } apiSessionId)
        {
            try
            {
                using var client = new ApiMigrationClientAdapter();
                await client.CancelAsync(_state.Profile, apiSessionId, CancellationToken.None).ConfigureAwait(true);
                var session = await client.GetStatusAsync(_state.Profile, apiSessionId, CancellationToken.None).ConfigureAwait(true);
                if (session is not null)
                {
                    Status = $"API session {session.Status}. Last successful batch {session.LastSuccessfulBatchSequence ?? 0}. " +
                             $"{session.FailedBatchIds?.Count ?? 0} failed batch id(s).";
                    Badge = session.Status.ToString();
                    // Server status is mapped to a pipeline phase: FailedResumable becomes Failed,
                    // CompletedWithMismatch becomes PartiallyCompleted, and any other unlisted
                    // status becomes Cancelled.
                    _state.PipelinePhase = session.Status switch
                    {
                        MigrationSessionStatus.Completed => MigrationPipelinePhase.Completed,
                        MigrationSessionStatus.FailedResumable => MigrationPipelinePhase.Failed,
                        MigrationSessionStatus.Cancelled => MigrationPipelinePhase.Cancelled,
                        MigrationSessionStatus.CompletedWithMismatch => MigrationPipelinePhase.PartiallyCompleted,
                        _ => MigrationPipelinePhase.Cancelled
                    };
                }
                else
                {
                    Status = "Stop requested — API session cancelled (status unavailable).";
                }
            }
            catch (Exception ex)
            {
                // The local token was already cancelled above, so only the server call is reported
                // as failed.
                Status = "Stop requested locally; API cancel failed: " + ConnectionStringRedactor.Redact(ex.Message);
            }
        }
    }

    [RelayCommand]
    private async Task RefreshSessionStatusAsync(CancellationToken cancellationToken)
    {
        if (!_state.Profile.Api.UseSecureApi)
        {
            Status = "Session status refresh applies to Secure Migration API runs.";
            return;
        }

        // Needs a session id from preflight, an estimate or a resumed checkpoint; after a finished
        // run it has been cleared.
        if (_apiSessionId is not { } migrationId)
        {
            Status = "No API session id yet — run preflight or resume a checkpoint first.";
            return;
        }

        try
        {
            using var client = new ApiMigrationClientAdapter();
            var session = await client.GetStatusAsync(_state.Profile, migrationId, cancellationToken).ConfigureAwait(true);
            // A null result from the server is shown as a missing session rather than treated as
            // an error.
            if (session is null)
            {
                Status = $"API session {migrationId:N} was not found on the server.";
                Badge = "Missing";
                return;
            }

            Status = $"API session {session.Status}. Last successful batch {session.LastSuccessfulBatchSequence ?? 0}. " +
                     $"Succeeded {session.SuccessfulRecords:N0}, failed {session.FailedRecords:N0}.";
            Badge = session.Status.ToString();
            // A successful refresh is also recorded in the shared activity feed at level INF.
            _state.AppendActivity("API", Status, "INF");
        }
        catch (Exception ex)
        {
            // Any failure is only redacted and shown; the badge is left unchanged.
            Status = ConnectionStringRedactor.Redact(ex.Message);
        }
    }

    [RelayCommand]
    private static void OpenReportFolder()
    {
        // The folder is created first so the shell always has something to open; UseShellExecute
        // opens it with the system's default handler.
        Directory.CreateDirectory(MigrationLog.ReportDirectory);
        Process.Start(new ProcessStartInfo(MigrationLog.ReportDirectory) { UseShellExecute = true });
    }

    partial void OnSelectedIssueFilterChanged(string value) => ApplyIssueFilter();

    private void ApplyIssueFilter()
    {
        // Rebuilds FilteredIssues from LatestIssues on every filter change and every time issues
        // are published.
        FilteredIssues.Clear();
        IEnumerable<MigrationIssue> source = LatestIssues;
        source = SelectedIssueFilter switch
        {
            "Errors" => source.Where(i => i.Severity == IssueSeverity.Error),
            "Warnings" => source.Where(i => i.Severity == IssueSeverity.Warning),
            "Information" => source.Where(i => i.Severity == IssueSeverity.Information),
            _ => source
        };
        foreach (var issue in source)
            FilteredIssues.Add(issue);
    }

    [RelayCommand]
    private void OpenLatestReport()
    {
        // The failure CSV is the report of a run; open the most recent one written.
        if (string.IsNullOrWhiteSpace(ReportPath) || !File.Exists(ReportPath))
        {
            Status = "No report file yet — export a report after a run, or open the report folder.";
            return;
        }

        // UseShellExecute opens the CSV with whatever application the system associates with it.
        Process.Start(new ProcessStartInfo(ReportPath) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenCommandCenter() => _shell.NavigateTo(_shell.CommandCenter);

    [RelayCommand]
    private async Task LoadRecentRunsAsync(CancellationToken cancellationToken)
    {
        // The list is cleared first, so on failure it stays empty and the status carries the
        // reason.
        RecentRuns.Clear();

        // Stays null on the API channel or when target resolution throws
        // InvalidOperationException; the checkpoint store is then built without a target
        // connection.
        string? targetConnectionString = null;
        try
        {
            if (!_state.Profile.Api.UseSecureApi)
            {
                (targetConnectionString, _) = await MigrationEnvironment.ResolveTargetAsync(_state.Profile, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (InvalidOperationException)
        {
            // No destination configured yet — the local checkpoint store still works on its own.
        }

        try
        {
            var store = new MigrationCheckpointStore(targetConnectionString);
            // Asks the store for at most 15 recent runs, in the order the store returns them.
            var runs = await store.ListRecentAsync(15, cancellationToken).ConfigureAwait(true);
            foreach (var run in runs)
                RecentRuns.Add(new RecentCheckpointItem(run));
        }
        catch (Exception ex)
        {
            Status = "Recent runs could not be listed: " + ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Listing checkpoints failed.");
        }
    }

    [RelayCommand]
    private async Task DeleteCheckpointAsync(RecentCheckpointItem? item)
    {
        // The command can be invoked with no item selected, and does nothing then.
        if (item is null)
            return;
        // Deletion uses the loaded environment's target connection, so a checkpoint listed from the
        // target is removed there too; the item leaves the list only after the delete returns.
        try
        {
            // Uses the loaded environment's target connection, or null when no preflight has
            // loaded one; this delete takes no cancellation token.
            await new MigrationCheckpointStore(_state.Environment?.TargetConnectionString).DeleteAsync(item.Checkpoint.RunId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Status = "Checkpoint " + item.ShortId + " could not be removed: " + ex.Message;
            Log.Warning(ex, "Checkpoint delete failed.");
            return;
        }
        // Removed from the list only after a successful delete, so a failed delete leaves the row
        // in place.
        RecentRuns.Remove(item);
        Status = "Removed checkpoint " + item.ShortId + ".";
        _state.AppendActivity("Checkpoint", Status, "INF");
    }

    [RelayCommand]
    private async Task PruneCheckpointsAsync(CancellationToken cancellationToken)
    {
        int removed;
        try
        {
            // Prunes only local checkpoint files through a store with no target connection,
            // keeping 15, and returns the number removed.
            removed = await new MigrationCheckpointStore().PruneLocalAsync(15, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Status = "Checkpoints could not be pruned: " + ex.Message;
            Log.Warning(ex, "Checkpoint prune failed.");
            return;
        }
        // The list is reloaded so pruned entries disappear before the status reports the count.
        await LoadRecentRunsAsync(cancellationToken).ConfigureAwait(true);
        Status = removed == 0 ? "No old local checkpoints to prune." : $"Pruned {removed} old local checkpoint file(s); kept the newest 15.";
        _state.AppendActivity("Checkpoint", Status, "INF");
    }

    [RelayCommand]
    private async Task ResumeLastRunAsync()
    {
        // Loads the list only when it is empty, then resumes whichever item the store returned
        // first.
        if (RecentRuns.Count == 0)
            await LoadRecentRunsAsync(CancellationToken.None).ConfigureAwait(true);

        var candidate = RecentRuns.FirstOrDefault();
        if (candidate is null)
        {
            Status = "No checkpoints found to resume.";
            return;
        }

        ResumeCheckpoint(candidate);
    }

    [RelayCommand]
    private void ResumeCheckpoint(RecentCheckpointItem? item)
    {
        if (item is null)
            return;

        // Turning on SkipAlreadyMigrated lets the restarted run skip records that are already
        // present. The checkpoint RunId becomes the API session id, which the next preflight
        // keeps.
        _state.Profile.Options.SkipAlreadyMigrated = true;
        _apiSessionId = item.Checkpoint.RunId;
        // Start and the shared PreflightPassed flag are both turned off, so a new preflight is
        // needed before the resumed run.
        CanStart = false;
        _state.PreflightPassed = false;
        Status = $"Prepared resume of {item.ShortId}: module {item.ModuleLabel}, " +
                     $"last batch {item.Checkpoint.LastSuccessfulBatchSequence}. Skip already migrated is on. " +
                     "Run preflight again, then Start migration.";
        _state.AppendActivity("Resume", Status, "INF");
        Badge = "Resume";
    }

    [RelayCommand]
    private async Task ExportReportAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any exception from writing is shown and logged, so a failed export leaves the page
            // usable.
            await WriteReportAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Status = "The report could not be written: " + ex.Message;
            Log.Warning(ex, "The failure report could not be written.");
        }
    }

    private async Task WriteReportAsync(CancellationToken cancellationToken)
    {
        // Without a finished run there is nothing to write, and the status is left unchanged.
        if (_lastResult is null)
            return;

        // Each call to MigrationLog.ReportPath yields a path for its kind and extension; the
        // failures CSV and the summary text are always written.
        var failuresPath = MigrationLog.ReportPath("failures", "csv");
        var summaryPath = MigrationLog.ReportPath("summary", "txt");

        await FailureReportWriter.WriteIssuesAsync(failuresPath, _lastResult.Issues, cancellationToken).ConfigureAwait(true);
        // A reconciliation report is built only when lines exist, from a copy of the observable
        // collection's current contents.
        var reconciliation = Reconciliation.Count > 0
            ? new ReconciliationReport([.. Reconciliation])
            : null;
        await FailureReportWriter.WriteSummaryAsync(summaryPath, _lastResult, reconciliation, cancellationToken).ConfigureAwait(true);
        if (reconciliation is not null)
        {
            var reconciliationPath = MigrationLog.ReportPath("reconciliation", "csv");
            await FailureReportWriter.WriteReconciliationCsvAsync(reconciliationPath, reconciliation, cancellationToken).ConfigureAwait(true);
            Status = $"Report written to {failuresPath}; reconciliation CSV: {reconciliationPath}.";
        }
        else
        {
            Status = $"Report written to {failuresPath}.";
        }
        // ReportPath always points to the failures CSV, even when a reconciliation CSV was also
        // written.
        ReportPath = failuresPath;
    }

    /// <summary>
    /// Completes a database run: sets status, badge, issues and phase, reconciles source against
    /// target when the run was a complete real migration, then exports the reports.
    /// </summary>
    private async Task FinishAsync(MigrationRunResult result, MigrationEnvironment environment)
    {
        Status = BuildOutcomeMessage(result);
        Badge = DescribeBadge(result);
        PublishLatestIssues(result);
        // The activity entry is WRN when the run aborted or quarantined anything, otherwise INF.
        _state.AppendActivity("Run", Status, result.Error is not null || result.Failed > 0 ? "WRN" : "INF");
        // Priority is cancelled, then error, then failures, then completed. For example, a run
        // with no error and 3 failures becomes PartiallyCompleted.
        _state.PipelinePhase = result.WasCancelled
            ? MigrationPipelinePhase.Cancelled
            : result.Error is not null
                ? MigrationPipelinePhase.Failed
                : result.Failed > 0
                    ? MigrationPipelinePhase.PartiallyCompleted
                    : MigrationPipelinePhase.Completed;

        // Aborted, stopped and dry runs skip reconciliation, since a dry run writes nothing and an
        // aborted or stopped run is incomplete.
        if (result.Error is not null || result.WasCancelled || _state.Profile.Options.DryRun)
        {
            // A clean dry run is left in DryRun rather than Completed.
            if (_state.Profile.Options.DryRun && result.Error is null && !result.WasCancelled)
                _state.PipelinePhase = MigrationPipelinePhase.DryRun;
            // These runs close under the phase set above; a clean dry run closes under DryRun.
            CloseRun(_state.PipelinePhase);
            await AutoExportAsync(result).ConfigureAwait(true);
            return;
        }

        try
        {
            // The phase moves to Reconciling while the counts are compared.
            Status = BuildOutcomeMessage(result) + " Reconciling...";
            _state.PipelinePhase = MigrationPipelinePhase.Reconciling;
            // Reconciliation runs with CancellationToken.None, so a Stop during this step does not
            // interrupt it.
            var recon = await RunReconciliationAsync(environment).ConfigureAwait(true);
            foreach (var line in recon.Lines)
                Reconciliation.Add(line);

            // An unbalanced reconciliation downgrades the run to PartiallyCompleted, even when
            // nothing was quarantined.
            _state.PipelinePhase = recon.IsBalanced ? MigrationPipelinePhase.Completed : MigrationPipelinePhase.PartiallyCompleted;
            Status = BuildOutcomeMessage(result) +
                     (recon.IsBalanced
                         ? " Source and target reconcile."
                         : $" {recon.Discrepancies.Count} measure(s) do not reconcile; see the table below.");
            // Example: 3 mismatches out of 12 measures read "3 discrepanc(ies) of 12 measure(s)".
            ReconciliationSummary = recon.IsBalanced
                ? $"Balanced — {recon.Lines.Count} measure(s)"
                : $"{recon.Discrepancies.Count} discrepanc(ies) of {recon.Lines.Count} measure(s)";
            // The reconciliation lines and run totals are mirrored into the shared live run record
            // for other pages.
            _state.LiveRun.Reconciliation.Clear();
            foreach (var line in recon.Lines)
                _state.LiveRun.Reconciliation.Add(line);
            _state.LiveRun.ReconciliationSummary = ReconciliationSummary;
            _state.LiveRun.Status = recon.IsBalanced ? "Completed" : "PartiallyCompleted";
            _state.LiveRun.Succeeded = result.Succeeded;
            _state.LiveRun.Failed = result.Failed;
            _state.LiveRun.Skipped = result.Skipped;
            // The analytics record is closed here directly, with 92 or 68 as the health value,
            // instead of through CloseRun.
            _ = _shell.CommandCenter.FinalizeAnalyticsRunAsync(_state.LiveRun.Status, recon.IsBalanced ? 92 : 68);
        }
        catch (SqlException ex)
        {
            Log.Warning(ex, "Reconciliation could not be completed.");
            _state.PipelinePhase = MigrationPipelinePhase.PartiallyCompleted;
            ReconciliationSummary = "Reconciliation could not be completed.";
            Status = BuildOutcomeMessage(result) + " Reconciliation could not be completed: " + ConnectionStringRedactor.Redact(ex.Message);
            _ = _shell.CommandCenter.FinalizeAnalyticsRunAsync("PartiallyCompleted", 55);
            _state.AppendActivity("Reconcile", ReconciliationSummary, "WRN");
        }

        // Exports after both outcomes of reconciliation, so the reconciliation lines, when any
        // exist, are included in the report.
        await AutoExportAsync(result).ConfigureAwait(true);
    }

    /// <summary>Mirrors the run's quarantine findings onto the screen.</summary>
    private void PublishLatestIssues(MigrationRunResult result)
    {
        LatestIssues.Clear();
        // Issues are sorted by descending Severity value, then by Rule in ordinal order, and
        // capped at 500 on screen.
        foreach (var issue in result.Issues.OrderByDescending(i => i.Severity).ThenBy(i => i.Rule, StringComparer.Ordinal).Take(500))
        {
            LatestIssues.Add(issue);
        }
        var shown = LatestIssues.Count;
        // Example: 1,200 total issues with 500 shown gives "Showing 500 of 1,200 finding(s) —
        // export the full CSV for the rest."
        IssuesSummary = result.TotalIssues == 0
            ? "No quarantine findings."
            : (result.IssuesTruncated || result.TotalIssues > shown)
                ? $"Showing {shown:N0} of {result.TotalIssues:N0} finding(s) — export the full CSV for the rest."
                : $"{shown:N0} finding(s).";
        // The summary is also shared through AppState for other pages.
        _state.LastRunIssuesSummary = IssuesSummary;
        // The current filter is reapplied so FilteredIssues follows the new issue list.
        ApplyIssueFilter();
    }

    /// <summary>
    /// global:: is needed because inside this class the name Reconciliation refers to the
    /// collection property, not the reporting type. Modules come from the profile selection.
    /// </summary>
    private Task<ReconciliationReport> RunReconciliationAsync(MigrationEnvironment environment) =>
        global::CalbeLor.LegacyMigrator.Core.Reporting.Reconciliation.RunAsync(
            _state.Profile,
            environment,
            _state.Profile.Options.SelectedModules,
            CancellationToken.None);
    private async Task AutoExportAsync(MigrationRunResult result)
    {
        // When there are neither issues nor reconciliation lines, no report files are created.
        if (result.Issues.Count == 0 && Reconciliation.Count == 0)
            return;

        try
        {
            // Only IOException is caught here; any other exception propagates to StartAsync's
            // general handler.
            await WriteReportAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "The failure report could not be written.");
        }
    }

    private static string DescribeBadge(MigrationRunResult result)
    {
        // Error outranks cancellation, which outranks quarantined records, when choosing the
        // badge.
        if (result.Error is not null) return "Failed";
        if (result.WasCancelled) return "Stopped";
        return result.Failed > 0 ? "Partial" : "Done";
    }

    private static string BuildOutcomeMessage(MigrationRunResult result)
    {
        if (result.Error is not null)
            return "The run aborted: " + ConnectionStringRedactor.Redact(result.Error.Message);

        // Example: a clean run with 10 migrated, 0 quarantined and 2 present reads "Finished: 10
        // migrated, 0 quarantined, 2 already present."
        var prefix = result.WasCancelled ? "Stopped after" : result.Failed > 0 ? "Finished with findings:" : "Finished:";
        return $"{prefix} {result.Succeeded:N0} migrated, {result.Failed:N0} quarantined, {result.Skipped:N0} already present.";
    }

    private void UpdateElapsed(Stopwatch stopwatch)
    {
        var elapsed = stopwatch.Elapsed;
        // Total hours are truncated to an int. Example: 3,725 seconds gives "1h 02m 05s", and 125
        // seconds gives "02m 05s".
        var text = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes:00}m {elapsed.Seconds:00}s"
            : $"{elapsed.Minutes:00}m {elapsed.Seconds:00}s";

        // Called from the timer's pool thread, so the property is set asynchronously on the
        // dispatcher; without an Application nothing is set.
        Application.Current?.Dispatcher.BeginInvoke(() => Elapsed = text);
    }

    // Progress fires from whatever task the worker runs on; hop to the dispatcher before touching the UI.
    private void OnProgressChanged(object? sender, MigrationProgressSnapshot snapshot)
    {
        // Throughput is the sum of every module's documents per second in the snapshot.
        var documentsPerSecond = snapshot.Modules.Sum(m => m.DocumentsPerSecond);
        if (documentsPerSecond > 0)
        {
            // Each counter is recorded for a one-second window from scaled throughput, cast to
            // long. Example: 100 docs/s records 100 transforms, 90 target writes, and 204,800
            // network or 102,400 source-read units depending on channel.
            _state.Telemetry.RecordTransform((long)documentsPerSecond, TimeSpan.FromSeconds(1));
            _state.Telemetry.RecordTargetWrite((long)(documentsPerSecond * 0.9), TimeSpan.FromSeconds(1));
            if (_state.Profile.Api.UseSecureApi)
                _state.Telemetry.RecordNetwork((long)(documentsPerSecond * 2048), TimeSpan.FromSeconds(1));
            else
                _state.Telemetry.RecordSourceRead((long)(documentsPerSecond * 1024), TimeSpan.FromSeconds(1));
            // Publishing raises AppState changes that the Command Center answers by rebuilding bound
            // collections, so it runs on the dispatcher.
            Application.Current?.Dispatcher.BeginInvoke(() => _state.PublishTelemetry());
        }

        // Cards, counters and the AppState run snapshot are all updated in one dispatcher
        // callback, since the event may fire off the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            foreach (var module in snapshot.Modules)
            {
                // First cannot fail for any MigrationModule value, because the constructor created
                // a card for each one.
                var card = Cards.First(c => c.Module == module.Module);
                card.Update(module);
            }

            OverallFraction = snapshot.OverallFraction;
            ErrorCount = snapshot.Errors;
            WarningCount = snapshot.Warnings;
            IsPaused = snapshot.IsPaused;
            // The AppState run status is "Paused" or "Migrating" based on the snapshot's pause
            // flag, even during a dry run.
            _state.PublishRunSnapshot(snapshot, null, IsPaused ? "Paused" : "Migrating");
        });
    }
}
