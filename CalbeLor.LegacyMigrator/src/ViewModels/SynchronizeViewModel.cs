/*
 * Drives the synchronization page by turning the chosen source, destination, date scope, entity
 * types and batch size into a SyncScope and handing it to an ISynchronizationEngine for a preview,
 * a validate-only run or a full run. Settings are read from the shared AppState profile, and some
 * are written back to it, and its Profile change notifications refresh the source summary. Engine
 * progress events are marshalled onto the dispatcher before they update status, badge and
 * progress. IsRunning gates the run commands through CanRun, and a CancellationTokenSource created
 * for each run lets Cancel stop the active run.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Providers;
using CalbeLor.LegacyMigrator.Core.Security;
using Serilog;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class SynchronizeViewModel : PageViewModel, IPageNavigationAware
{
    private readonly AppState _state;
    private readonly ShellViewModel _shell;
    private readonly ISynchronizationEngine _engine;
    /// <summary>
    /// Exists only while RunSyncAsync is executing: it is created before ExecuteAsync and disposed
    /// and nulled in its finally block, so Cancel outside a run does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public AppState State => _state;

    public SynchronizeViewModel(AppState state, ShellViewModel shell, ISynchronizationEngine? engine = null) : base("Synchronize", "M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 M12 6 V12 L16 14")
    {
        _state = state;
        _shell = shell;
        // Without an injected engine a default SynchronizationEngine is built, and its progress
        // event stays subscribed for the life of this view model.
        _engine = engine ?? new SynchronizationEngine();
        _engine.JobProgressChanged += OnJobProgressChanged;
        // Summaries are computed once here because no property-changed callback has fired yet.
        RefreshSourceSummary();
        UpdateScopeSummary();
        // Only a notification named Profile refreshes the source summary; other AppState property
        // changes are ignored.
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Profile))
                RefreshSourceSummary();
        };
    }

    [ObservableProperty]
    private SyncSourceChoice _sourceChoice;

    [ObservableProperty]
    private SyncDestinationChoice _destinationChoice;

    [ObservableProperty]
    private SyncScopeChoice _scopeChoice;

    [ObservableProperty]
    private DateTime? _dateFrom = DateTime.Today.AddDays(-7);  // Default to last 7 days

    [ObservableProperty]
    private DateTime? _dateTo = DateTime.Today;  // Default to today

    [ObservableProperty]
    private DateTime? _specificDate = DateTime.Today;

    [ObservableProperty]
    private SyncDuration _selectedDuration = SyncDuration.Last24Hours;

    /// <summary>
    /// A list position doubles as the SyncDuration value: SelectedDurationIndex casts between them,
    /// and UpdateScopeSummary indexes this list with it.
    /// </summary>
    public IReadOnlyList<string> DurationOptions { get; } =
    [
        "Last 1 Hour",
        "Last 6 Hours",
        "Last 12 Hours",
        "Last 24 Hours",
        "Last 7 Days",
        "Last 30 Days"
    ];

    public int SelectedDurationIndex
    {
        get => (int)SelectedDuration;
        // Clamped to the six options, so -1 becomes 0 (Last 1 Hour) and 9 becomes 5 (Last 30
        // Days).
        set => SelectedDuration = (SyncDuration)Math.Clamp(value, 0, 5);
    }

    [ObservableProperty]
    private bool _syncItemCodes = true;

    [ObservableProperty]
    private bool _syncSentInvoices = true;

    [ObservableProperty]
    private bool _syncReceivedInvoices = false;

    [ObservableProperty]
    private bool _syncReceipts = true;

    /// <summary>
    /// Passed unchanged into SyncScope.BatchSize; no range check is made here.
    /// </summary>
    [ObservableProperty]
    private int _batchSize = 500;

    [ObservableProperty]
    private string _previewHeadline = "Ready to synchronize";

    [ObservableProperty]
    private string _previewSummary = "Select scope and click Preview to see what will be synchronized.";

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isPreviewReady;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _status = "Configure synchronization scope and destination.";

    [ObservableProperty]
    private string _sourceSummary = "MSSQL source not configured.";

    [ObservableProperty]
    private string _scopeSummary = "Incremental sync since last successful checkpoint.";

    [ObservableProperty]
    private string? _thirdPartyHint;

    /// <summary>
    /// Raised again by OnThirdPartyHintChanged, since it has no backing field of its own.
    /// </summary>
    public bool HasThirdPartyHint => !string.IsNullOrWhiteSpace(ThirdPartyHint);

    public ObservableCollection<SyncKpiCard> PreviewKpis { get; } = [];

    /// <summary>
    /// True only while this page is the one that switched UseSecureApi from off to on.
    /// </summary>
    private bool _secureApiOnForThirdParty;

    partial void OnSourceChoiceChanged(SyncSourceChoice value)
    {
        // Any choice other than ThirdPartyApi writes the enum's default value.
        _state.Profile.ThirdPartyApi.SourceKind = value == SyncSourceChoice.ThirdPartyApi
            ? SyncSourceKind.ThirdPartyApi
            : default;
        // Choosing the third-party source turns on the secure API and the cloud proxy and selects the
        // REST API destination; going back to MSSQL turns the secure API off again when this page
        // was the one that turned it on.
        // ValidateThirdPartySource rejects a third-party run when the secure API is off.
        // SinceLastSync is also swapped for CurrentDay here, so the third-party source never
        // starts out with an incremental scope.
        if (value == SyncSourceChoice.ThirdPartyApi)
        {
            // The |= keeps the flag set when third-party is chosen again while the API is already
            // on, so the later switch back to MSSQL still turns it off.
            _secureApiOnForThirdParty |= !_state.Profile.Api.UseSecureApi;
            _state.Profile.Api.UseSecureApi = true;
            _state.Profile.ThirdPartyApi.UseCloudProxy = true;
            DestinationChoice = SyncDestinationChoice.RestApi;
            if (ScopeChoice == SyncScopeChoice.SinceLastSync)
                ScopeChoice = SyncScopeChoice.CurrentDay;
        }
        else if (_secureApiOnForThirdParty)
        {
            _state.Profile.Api.UseSecureApi = false;
            _secureApiOnForThirdParty = false;
        }

        RefreshSourceSummary();
        UpdateThirdPartyHint();
    }

    partial void OnScopeChoiceChanged(SyncScopeChoice value) => UpdateScopeSummary();

    partial void OnDateFromChanged(DateTime? value) => UpdateScopeSummary();

    partial void OnDateToChanged(DateTime? value) => UpdateScopeSummary();

    partial void OnSpecificDateChanged(DateTime? value) => UpdateScopeSummary();

    partial void OnSelectedDurationChanged(SyncDuration value) => UpdateScopeSummary();

    /// <summary>
    /// Re-queries all six commands: Cancel is enabled only while running, and the other five only
    /// while not running.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        CancelCommand.NotifyCanExecuteChanged();
        TestSourceCommand.NotifyCanExecuteChanged();
        TestDestinationCommand.NotifyCanExecuteChanged();
        PreviewCommand.NotifyCanExecuteChanged();
        ValidateCommand.NotifyCanExecuteChanged();
        SynchronizeCommand.NotifyCanExecuteChanged();
    }

    partial void OnThirdPartyHintChanged(string? value) => OnPropertyChanged(nameof(HasThirdPartyHint));

    private void UpdateThirdPartyHint()
    {
        if (SourceChoice != SyncSourceChoice.ThirdPartyApi)
        {
            ThirdPartyHint = null;
            return;
        }

        var tp = _state.Profile.ThirdPartyApi;
        // With no provider selected the hint asks for one; otherwise it names ProviderCode, or the
        // first 8 of the 32 hex digits of ConfigurationId in "N" format when the code is blank.
        ThirdPartyHint = tp.ConfigurationId == Guid.Empty
            ? "Select a third-party provider on the Connections page before synchronizing."
            : $"Using provider {(string.IsNullOrWhiteSpace(tp.ProviderCode) ? tp.ConfigurationId.ToString("N")[..8] : tp.ProviderCode)} via cloud proxy.";
    }

    private void RefreshSourceSummary()
    {
        var profile = _state.Profile;
        // Reads the profile's SourceKind rather than SourceChoice, so the summary follows whatever
        // the profile currently holds.
        if (profile.ThirdPartyApi.SourceKind == SyncSourceKind.ThirdPartyApi)
        {
            var label = string.IsNullOrWhiteSpace(profile.ThirdPartyApi.ProviderCode)
                ? profile.ThirdPartyApi.ConfigurationId.ToString("N")[..8]
                : profile.ThirdPartyApi.ProviderCode;
            SourceSummary = $"Third-Party API (cloud) · {label}";
        }
        else
        {
            var source = profile.Source;
            var db = string.IsNullOrWhiteSpace(source.Database) ? "(not set)" : source.Database;
            var server = string.IsNullOrWhiteSpace(source.Server) ? "(not set)" : source.Server;
            SourceSummary = $"MSSQL · {server} / {db}";
        }
    }

    private void UpdateScopeSummary()
    {
        // CurrentDay and PreviousDay text uses today's date at the moment of the call; Duration
        // text looks up DurationOptions through SelectedDurationIndex; an unknown choice gives an
        // empty summary.
        ScopeSummary = ScopeChoice switch
        {
            SyncScopeChoice.SinceLastSync => "Incremental sync since the last successful checkpoint.",
            SyncScopeChoice.DateRange => $"Date range {DateFrom:d} → {DateTo:d}.",
            SyncScopeChoice.Duration => $"Duration: {DurationOptions[SelectedDurationIndex]}.",
            SyncScopeChoice.CurrentDay => $"Only records dated today ({DateTime.Today:d}); resolved again at run time.",
            SyncScopeChoice.PreviousDay => $"Only records dated yesterday ({DateTime.Today.AddDays(-1):d}); resolved again at run time.",
            SyncScopeChoice.SpecificDay => $"Only records dated {SpecificDate ?? DateTime.Today:d}.",
            SyncScopeChoice.All => "All eligible records in the legacy database.",
            _ => string.Empty
        };
    }

    public void OnNavigatedTo()
    {
        // Assigning SourceChoice runs OnSourceChoiceChanged only when the value differs, so the
        // explicit refresh calls below cover the unchanged case.
        SourceChoice = _state.Profile.ThirdPartyApi.SourceKind == SyncSourceKind.ThirdPartyApi
            ? SyncSourceChoice.ThirdPartyApi
            : SyncSourceChoice.Mssql;
        RefreshSourceSummary();
        UpdateScopeSummary();
        UpdateThirdPartyHint();
    }

    private static bool HasSelectedEntities(bool itemCodes, bool sent, bool received, bool receipts)
        => itemCodes || sent || received || receipts;

    private bool ValidateEntitySelection()
        => HasSelectedEntities(SyncItemCodes, SyncSentInvoices, SyncReceivedInvoices, SyncReceipts);

    /// <summary>
    /// MSSQL sources always pass; a third-party source needs a non-empty ConfigurationId and the
    /// secure API switched on, and each failure writes its reason to Status.
    /// </summary>
    private bool ValidateThirdPartySource()
    {
        if (_state.Profile.ThirdPartyApi.SourceKind != SyncSourceKind.ThirdPartyApi)
            return true;
        if (_state.Profile.ThirdPartyApi.ConfigurationId == Guid.Empty)
        {
            Status = "Select a third-party API provider on the Connections page.";
            return false;
        }

        if (!_state.Profile.Api.UseSecureApi)
        {
            Status = "Secure Migration API must be enabled for third-party API sources.";
            return false;
        }

        return true;
    }

    private void OnJobProgressChanged(object? sender, SynchronizationJob job)
    {
        (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher).InvokeAsync(() =>
        {
            // The counts suffix appears only once at least one record has been processed.
            var suffix = job.RecordsProcessed > 0
                ? $" — {job.RecordsProcessed:N0} processed ({job.RecordsInserted:N0} new, {job.RecordsSkipped:N0} already present)"
                : string.Empty;
            Status = $"Job {job.JobId.ToString("N")[..8]} — {job.Status}{suffix}";
            Badge = job.Status.ToString();
            if (job.RecordsDiscovered > 0)
            {
                // Progress is the processed fraction capped at 1, so 250 of 1000 gives 0.25, and
                // 1200 of 1000 gives 1. With nothing discovered it is left unchanged, which avoids
                // dividing by zero.
                Progress = Math.Min(1d, (double)job.RecordsProcessed / job.RecordsDiscovered);
            }
        });
    }

    [RelayCommand]
    private void GoToSyncJobs() => _shell.NavigateTo(_shell.SyncJobs);

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task TestSourceAsync()
    {
        // Only the third-party rules are checked here; entity selection does not matter for a
        // connection test.
        if (!ValidateThirdPartySource())
            return;

        try
        {
            // The factory picks the source provider from the profile, so the test follows the
            // profile's SourceKind.
            var provider = SourceProviderFactory.Create(_state.Profile);
            await provider.TestConnectionAsync(_state.Profile).ConfigureAwait(true);
            Status = "Source connection succeeded.";
        }
        catch (Exception ex)
        {
            // The exception message goes through ConnectionStringRedactor.Redact before it is
            // shown.
            Status = ConnectionStringRedactor.Redact(ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task TestDestinationAsync()
    {
        try
        {
            // Any destination choice other than RestApi tests the database provider.
            if (DestinationChoice == SyncDestinationChoice.RestApi)
                await new RestApiDestinationProvider().TestConnectionAsync(_state.Profile).ConfigureAwait(true);
            else
                await new DatabaseDestinationProvider().TestConnectionAsync(_state.Profile).ConfigureAwait(true);
            Status = "Destination connection succeeded.";
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task PreviewAsync()
    {
        if (!ValidateEntitySelection())
        {
            Status = "Select at least one entity before previewing.";
            return;
        }

        if (!ValidateThirdPartySource())
            return;

        try
        {
            // Cleared first so that a failed preview leaves IsPreviewReady false.
            IsPreviewReady = false;
            // A BuildScope throw lands in the catch below, although the entity check above
            // normally prevents it.
            var scope = BuildScope(previewOnly: true);
            var preview = await _engine.PreviewAsync(_state.Profile, scope).ConfigureAwait(true);

            // The six cards are rebuilt in a fixed order on every successful preview.
            PreviewKpis.Clear();
            PreviewKpis.Add(new SyncKpiCard("Found", preview.RecordsFound.ToString("N0")));
            PreviewKpis.Add(new SyncKpiCard("New", preview.NewRecords.ToString("N0")));
            PreviewKpis.Add(new SyncKpiCard("Existing", preview.ExistingRecords.ToString("N0")));
            PreviewKpis.Add(new SyncKpiCard("Duplicates", preview.Duplicates.ToString("N0")));
            PreviewKpis.Add(new SyncKpiCard("Validation", preview.ValidationErrors.ToString("N0")));
            PreviewKpis.Add(new SyncKpiCard("Updates", preview.PotentialUpdates.ToString("N0")));

            // The headline depends only on RecordsFound; the engine's SummaryMessage fills both
            // the summary and the status.
            PreviewHeadline = preview.RecordsFound > 0 ? "Ready to synchronize" : "Nothing to synchronize";
            PreviewSummary = preview.SummaryMessage;
            Status = preview.SummaryMessage;
            IsPreviewReady = true;
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Preview failed");
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ValidateAsync()
    {
        if (!ValidateEntitySelection())
        {
            Status = "Select at least one entity before synchronizing.";
            return;
        }

        // Builds the same scope as a full run but marks it ValidateOnly, and runs it through
        // RunSyncAsync so the same guards and running state apply.
        var scope = BuildScope(previewOnly: false);
        scope.ValidateOnly = true;
        await RunSyncAsync(scope).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task SynchronizeAsync()
    {
        if (!ValidateEntitySelection())
        {
            Status = "Select at least one entity before synchronizing.";
            return;
        }

        // The third-party checks are left to RunSyncAsync, which performs them before starting.
        var scope = BuildScope(previewOnly: false);
        await RunSyncAsync(scope).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel()
    {
        _cts?.Cancel();
        Status = "Cancellation requested…";
    }

    private bool CanRun() => !IsRunning;

    private async Task RunSyncAsync(SyncScope scope)
    {
        // Guards against a second run, and repeats both checks because RunSyncAsync is the shared
        // path for validate and full runs.
        if (IsRunning) return;
        if (!ValidateEntitySelection())
        {
            Status = "Select at least one entity before synchronizing.";
            return;
        }

        if (!ValidateThirdPartySource())
            return;

        IsRunning = true;
        Progress = 0;
        // A fresh token source is made for every run; Cancel signals this one.
        _cts = new CancellationTokenSource();
        Badge = "Running";
        PreviewCommand.NotifyCanExecuteChanged();
        ValidateCommand.NotifyCanExecuteChanged();
        SynchronizeCommand.NotifyCanExecuteChanged();

        try
        {
            var result = await _engine.ExecuteAsync(_state.Profile, scope, _cts.Token).ConfigureAwait(true);
            // IsClean decides the outcome text; otherwise the job's status and
            // SyncErrorMessages.RunSummary describe the result.
            PreviewHeadline = result.IsClean ? "Synchronization completed successfully" : $"Synchronization finished — {result.Job.Status}";
            PreviewSummary = SyncErrorMessages.RunSummary(result);
            Status = result.IsClean ? "Synchronization completed successfully." : SyncErrorMessages.RunSummary(result);
            Badge = result.Job.Status.ToString();
            // Set to 1 whenever the engine returns, whether or not the run was clean.
            Progress = 1;
            IsPreviewReady = true;
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Badge = "Failed";
            PreviewHeadline = "Synchronization failed";
            Log.Error(ex, "Synchronization failed");
        }
        finally
        {
            // Resets the running state and drops the token source even after a failure, so the
            // commands become available again.
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
            PreviewCommand.NotifyCanExecuteChanged();
            ValidateCommand.NotifyCanExecuteChanged();
            SynchronizeCommand.NotifyCanExecuteChanged();
        }
    }

    private SyncScope BuildScope(bool previewOnly)
    {
        // A HashSet of up to four modules, one for each ticked checkbox.
        var entityTypes = new HashSet<MigrationModule>();
        if (SyncItemCodes) entityTypes.Add(MigrationModule.ItemCodes);
        if (SyncSentInvoices) entityTypes.Add(MigrationModule.SentInvoices);
        if (SyncReceivedInvoices) entityTypes.Add(MigrationModule.ReceivedInvoices);
        if (SyncReceipts) entityTypes.Add(MigrationModule.Receipts);

        // Callers check ValidateEntitySelection first, so this throw is reached only when that
        // check is bypassed.
        if (entityTypes.Count == 0)
            throw new InvalidOperationException("At least one entity must be selected.");

        // Maps each UI scope to an engine strategy one to one; an unrecognised value falls back to
        // SinceLastSuccessful.
        var strategy = ScopeChoice switch
        {
            SyncScopeChoice.SinceLastSync => DateStrategy.SinceLastSuccessful,
            SyncScopeChoice.DateRange => DateStrategy.DateRange,
            SyncScopeChoice.Duration => DateStrategy.Duration,
            SyncScopeChoice.All => DateStrategy.All,
            SyncScopeChoice.CurrentDay => DateStrategy.CurrentDay,
            SyncScopeChoice.SpecificDay => DateStrategy.SpecificDay,
            SyncScopeChoice.PreviousDay => DateStrategy.PreviousDay,
            _ => DateStrategy.SinceLastSuccessful
        };

        // SpecificDay starts at midnight of SpecificDate, or of today when none is set. CurrentDay
        // and PreviousDay send null, matching the summary's note that the day is resolved at run
        // time. Every other strategy, All and SinceLastSync included, passes DateFrom through when
        // it has a value.
        DateTimeOffset? from = strategy switch
        {
            DateStrategy.SpecificDay => new DateTimeOffset((SpecificDate ?? DateTime.Today).Date),
            DateStrategy.CurrentDay or DateStrategy.PreviousDay => null,
            _ => DateFrom.HasValue ? new DateTimeOffset(DateFrom.Value) : null,
        };

        // DateTo is widened to the last tick of its day, so midnight becomes 23:59:59.9999999 of
        // the same day. A DateTo carrying 10:00, however, becomes 09:59:59.9999999 of the next
        // day, because the day is added to the full value.
        DateTimeOffset? to = strategy is DateStrategy.SpecificDay or DateStrategy.CurrentDay or DateStrategy.PreviousDay
            ? null
            : DateTo.HasValue
                ? new DateTimeOffset(DateTo.Value.AddDays(1).AddTicks(-1))
                : null;

        // ConfigId takes the profile name, and SourceKind comes from the profile rather than from
        // SourceChoice.
        return new SyncScope
        {
            ConfigId = _state.Profile.Name,
            Destination = DestinationChoice == SyncDestinationChoice.RestApi
                ? SyncDestinationKind.RestApi
                : SyncDestinationKind.Database,
            DateStrategy = strategy,
            DateFrom = from,
            DateTo = to,
            Duration = SelectedDuration,
            EntityTypes = entityTypes,
            BatchSize = BatchSize,
            PreviewOnly = previewOnly,
            SourceKind = _state.Profile.ThirdPartyApi.SourceKind
        };
    }
}
