/*
 * Holds the application-wide observable state that wizard pages, intelligence panels and the
 * footer bind to, along with the publish methods that refresh it. ReplaceProfile puts every flag,
 * readiness value, collection and the live-run block back to its starting value before logging the
 * load, so a new profile does not inherit progress from the previous one. PublishRunSnapshot folds
 * per-module counts from the engine into LiveRun totals, PublishReadiness records preflight
 * results and recommendations, and PublishTelemetry turns throughput samples into display strings.
 * Page access is decided by passing the current phase and the four wizard flags to
 * MigrationLifecycle.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CalbeLor.LegacyMigrator.Core.Assistant;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Models;
using CalbeLor.LegacyMigrator.Core.Observability;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.ViewModels.Intelligence;

namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>Application-wide reactive state for wizard, intelligence panels, and footer.</summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Cap on Activity entries; AppendActivity drops the oldest items once the list grows past 120.
    /// </summary>
    private const int MaxActivity = 120;

    [ObservableProperty]
    private MigrationProfile _profile = new();

    [ObservableProperty]
    private MigrationEnvironment? _environment;

    [ObservableProperty]
    private MigrationPipelinePhase _pipelinePhase = MigrationPipelinePhase.Created;

    [ObservableProperty]
    private double _readinessFraction;

    [ObservableProperty]
    private string _readinessSummary = "Run preflight to assess readiness.";

    public LiveRunSnapshot LiveRun { get; } = new();

    public ObservableCollection<MigrationRecommendation> Recommendations { get; } = new();

    public ObservableCollection<ActivityItem> Activity { get; } = new();

    public ThroughputTelemetry Telemetry { get; } = new();

    [ObservableProperty]
    private string _bottleneckLabel = "Bottleneck: not enough samples yet";

    [ObservableProperty]
    private string _throughputSummary = "—";

    [ObservableProperty]
    private bool _wizardMode = true;

    [ObservableProperty]
    private bool _connectionsComplete;

    [ObservableProperty]
    private bool _mappingComplete;

    [ObservableProperty]
    private bool _optionsReviewed;

    [ObservableProperty]
    private bool _preflightPassed;

    [ObservableProperty]
    private string _lastRunIssuesSummary = string.Empty;

    public void ReplaceProfile(MigrationProfile profile)
    {
        Profile = profile;
        Environment = null;
        PipelinePhase = MigrationPipelinePhase.Created;
        ReadinessFraction = 0;
        ReadinessSummary = "Run preflight to assess readiness.";
        Recommendations.Clear();
        Activity.Clear();
        BottleneckLabel = "Bottleneck: not enough samples yet";
        ThroughputSummary = "—";
        ConnectionsComplete = false;
        MappingComplete = false;
        OptionsReviewed = false;
        PreflightPassed = false;
        LastRunIssuesSummary = string.Empty;
        // ResetLiveRun also raises the LiveRun change notification, so run panels clear along with
        // the rest.
        ResetLiveRun();
        // Logged after Activity.Clear, so the fresh log begins with this entry.
        AppendActivity("Profile", $"Loaded profile {profile.Name}");
    }

    public void ResetLiveRun()
    {
        LiveRun.RunId = null;
        LiveRun.StartedAtUtc = null;
        LiveRun.Status = "Idle";
        LiveRun.CurrentModule = string.Empty;
        LiveRun.CurrentStage = string.Empty;
        LiveRun.Total = 0;
        LiveRun.Processed = 0;
        LiveRun.Succeeded = 0;
        LiveRun.Failed = 0;
        LiveRun.Skipped = 0;
        LiveRun.Duplicates = 0;
        LiveRun.WarningCount = 0;
        LiveRun.ErrorCount = 0;
        LiveRun.OverallFraction = 0;
        LiveRun.RecordsPerSecond = 0;
        LiveRun.Modules.Clear();
        LiveRun.Reconciliation.Clear();
        LiveRun.ReconciliationSummary = string.Empty;
        // The same LiveRun instance is changed field by field, so the notification is raised once
        // here to make bindings on LiveRun re-read it.
        OnPropertyChanged(nameof(LiveRun));
    }

    public void PublishRunSnapshot(MigrationProgressSnapshot snapshot, string? runId = null, string? status = null)
    {
        // A blank runId or status leaves the previous value, so callers can send counts alone
        // between state changes.
        if (!string.IsNullOrWhiteSpace(runId))
        {
            LiveRun.RunId = runId;
        }

        // Stamped only on the first snapshot after a reset; ??= keeps the original start time on
        // later calls.
        LiveRun.StartedAtUtc ??= DateTimeOffset.UtcNow;
        if (!string.IsNullOrWhiteSpace(status))
        {
            LiveRun.Status = status;
        }

        LiveRun.OverallFraction = snapshot.OverallFraction;
        LiveRun.ErrorCount = snapshot.Errors;
        LiveRun.WarningCount = snapshot.Warnings;
        // Totals are summed over all modules; RecordsPerSecond is the sum of each module's
        // documents-per-second rate.
        LiveRun.Total = snapshot.Modules.Sum(m => m.Total);
        LiveRun.Processed = snapshot.Modules.Sum(m => m.Processed);
        LiveRun.Succeeded = snapshot.Modules.Sum(m => m.Succeeded);
        LiveRun.Failed = snapshot.Modules.Sum(m => m.Failed);
        LiveRun.Skipped = snapshot.Modules.Sum(m => m.Skipped);
        LiveRun.Duplicates = snapshot.Modules.Sum(m => m.DuplicatesPrevented);
        LiveRun.RecordsPerSecond = snapshot.Modules.Sum(m => m.DocumentsPerSecond);

        // The first module that is Running or Preparing names the current module and stage; when
        // none is active, the last values stay shown.
        var active = snapshot.Modules.FirstOrDefault(m =>
            m.State is ModuleState.Running or ModuleState.Preparing);
        if (active is not null)
        {
            LiveRun.CurrentModule = MigrationModuleLabels.Title(active.Module);
            LiveRun.CurrentStage = active.Stage;
        }

        // Modules is rebuilt from the snapshot on each call, so it mirrors the engine's latest
        // module list in order.
        LiveRun.Modules.Clear();
        foreach (var module in snapshot.Modules)
        {
            LiveRun.Modules.Add(module);
        }

        OnPropertyChanged(nameof(LiveRun));
    }

    public void PublishReadiness(double overallFraction, string summary, bool canExecute,
        IEnumerable<MigrationRecommendation> recommendations)
    {
        ReadinessFraction = overallFraction;
        ReadinessSummary = summary;
        // PreflightPassed follows canExecute and is one of the flags IsPageUnlocked checks.
        PreflightPassed = canExecute;
        Recommendations.Clear();
        foreach (var rec in recommendations)
        {
            Recommendations.Add(rec);
        }

        // Logged as WRN when the profile cannot execute, otherwise INF.
        AppendActivity("Readiness", summary, canExecute ? "INF" : "WRN");
    }

    public void PublishTelemetry()
    {
        var snap = Telemetry.Snapshot();
        BottleneckLabel = snap.BottleneckLabel;
        ThroughputSummary = $"Read {FormatRate(snap.SourceReadBytesPerSecond, "B/s")} · " +
                            $"Xform {snap.TransformDocsPerSecond:N0}/s · " +
                            $"Net {FormatRate(snap.NetworkBytesPerSecond, "B/s")} · " +
                            $"Write {snap.TargetWriteDocsPerSecond:N0}/s";
    }

    public void AppendActivity(string category, string message, string severity = "INF")
    {
        var item = new ActivityItem(DateTimeOffset.Now, category, message, severity);
        // Newest first: items enter at index 0 and the oldest are removed from the end.
        Activity.Insert(0, item);
        while (Activity.Count > MaxActivity)
        {
            Activity.RemoveAt(Activity.Count - 1);
        }
    }

    public bool IsPageUnlocked(string pageTitle) =>
        MigrationLifecycle.IsPageUnlocked(pageTitle, PipelinePhase, WizardMode,
            ConnectionsComplete, MappingComplete, OptionsReviewed, PreflightPassed);

    /// <summary>
    /// Picks a scale from strict thresholds: 2,500,000 gives "2.5 MB/s", 1,500 gives "1.5 KB/s",
    /// exactly 1,000 stays "1000 B/s", and zero or negative shows a dash.
    /// </summary>
    private static string FormatRate(double value, string unit)
    {
        if (value <= 0)
        {
            return "—";
        }

        if (value > 1_000_000)
        {
            return $"{value / 1_000_000:0.0} M{unit}";
        }

        return value > 1000 ? $"{value / 1000:0.0} K{unit}" : $"{value:0} {unit}";
    }
}
