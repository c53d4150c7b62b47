/*
 * Backs the Schedules page: it lists stored synchronization schedules from a ScheduleManager,
 * edits one schedule at a time through observable editor fields, and saves, toggles, duplicates,
 * deletes or runs schedules on demand. Every editor field change rebuilds a complete
 * SynchronizationSchedule through BuildScheduleFromEditor, and that rebuilt object feeds the live
 * summary, the validation message that gates saving, and the upcoming-run preview. EditingId ties
 * the editor to a stored schedule; while it is null, the next save creates a new one. A refresh
 * reloads the list, the dashboard KPI cards and the Windows service status, and a generation
 * counter lets only the latest of several overlapping refreshes fill the list. Manual runs go
 * through a SynchronizationEngine with the current profile, and the run result is then stamped
 * onto the stored copy of the schedule.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Security;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Scheduling;
using Serilog;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class SchedulesViewModel : PageViewModel, IPageNavigationAware
{
    /// <summary>
    /// Name that RefreshServiceStatus passes to ServiceController to look up the background
    /// service, and that the status messages show to the user.
    /// </summary>
    private const string ServiceName = "CalbeLorLegacyMigratorSync";

    /// <summary>
    /// Shared application state. Profile is read from it at each use, so a profile change made
    /// elsewhere is picked up by the next build, validation or run.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// Storage access for schedules. The list, get, save and delete calls all go through this
    /// single instance.
    /// </summary>
    private readonly ScheduleManager _manager = new();
    /// <summary>
    /// Incremented at the start of every RefreshAsync. A refresh whose captured value no longer
    /// matches has been overtaken by a newer one and drops its results.
    /// </summary>
    private int _refreshGeneration;
    /// <summary>
    /// Executes manual runs. One engine instance is kept for the lifetime of the view model.
    /// </summary>
    private readonly SynchronizationEngine _engine = new();

    /// <summary>
    /// Rows shown in the schedule list. RefreshAsync clears and refills it on each refresh, so any
    /// row object is replaced after a save, toggle or delete.
    /// </summary>
    public ObservableCollection<ScheduleListItem> Schedules { get; } = [];
    /// <summary>
    /// The order of this list matters: ApplyPreset and ResetEditor pick entries by index, with 0 as
    /// EveryMinutes, 1 as EveryHours, 2 as Daily and 3 as Weekly. LoadEditor falls back to entry 0
    /// for an unknown type.
    /// </summary>
    public IReadOnlyList<ScheduleOptionItem<ScheduleFrequencyType>> FrequencyTypes { get; } =
    [
        new(ScheduleFrequencyType.EveryMinutes, "Every N minutes"),
        new(ScheduleFrequencyType.EveryHours, "Every N hours"),
        new(ScheduleFrequencyType.Daily, "Daily at a specific time"),
        new(ScheduleFrequencyType.Weekly, "Weekly on selected days"),
        new(ScheduleFrequencyType.CustomInterval, "Custom interval (minutes)")
    ];

    /// <summary>
    /// Entry 0, SinceLastSuccessful, is the default and fallback used by ResetEditor, LoadEditor
    /// and several presets.
    /// </summary>
    public IReadOnlyList<ScheduleOptionItem<DateStrategy>> DateStrategies { get; } =
    [
        new(DateStrategy.SinceLastSuccessful, "Since last successful sync"),
        new(DateStrategy.CurrentDay, "Current day (resolved at each run)"),
        new(DateStrategy.PreviousDay, "Previous day (resolved at each run)"),
        new(DateStrategy.SpecificDay, "Specific day"),
        new(DateStrategy.DateRange, "Date range"),
        new(DateStrategy.Duration, "Rolling duration"),
        new(DateStrategy.All, "All records")
    ];

    /// <summary>
    /// Entry 0 is the fallback when neither the profile nor a loaded schedule names a listed
    /// source.
    /// </summary>
    public IReadOnlyList<ScheduleOptionItem<SyncSourceKind>> Sources { get; } =
    [
        new(SyncSourceKind.Mssql, "Database (MSSQL)"),
        new(SyncSourceKind.ThirdPartyApi, "Third-Party API")
    ];

    /// <summary>
    /// Entry 0, Database, is the editor's default destination. A Third-Party API source switches
    /// the editor to RestApi instead.
    /// </summary>
    public IReadOnlyList<ScheduleOptionItem<SyncDestinationKind>> Destinations { get; } =
    [
        new(SyncDestinationKind.Database, "Database"),
        new(SyncDestinationKind.RestApi, "REST API")
    ];

    /// <summary>
    /// Entry 0, Skip, is the default for new schedules and the fallback for unknown stored modes.
    /// </summary>
    public IReadOnlyList<ScheduleOptionItem<UpsertMode>> UpsertModes { get; } =
    [
        new(UpsertMode.Skip, "Skip existing (recommended)"),
        new(UpsertMode.Update, "Update existing — reports conflicts, never overwrites"),
        new(UpsertMode.Upsert, "Insert or update — reports conflicts, never overwrites"),
        new(UpsertMode.ValidateOnly, "Validate only (dry run, no writes)")
    ];

    /// <summary>
    /// Six labels. The selected position is kept as SelectedDurationIndex and cast to SyncDuration,
    /// and BuildScheduleFromEditor clamps it to 0–5 so it stays within these entries.
    /// </summary>
    public IReadOnlyList<string> DurationOptions { get; } =
        ["Last 1 Hour", "Last 6 Hours", "Last 12 Hours", "Last 24 Hours", "Last 7 Days", "Last 30 Days"];

    /// <summary>
    /// Each Id must match a case in ApplyPreset. An Id with no matching case only resets EditingId
    /// and the title, and then refreshes the summary.
    /// </summary>
    public IReadOnlyList<SchedulePresetItem> Presets { get; } =
    [
        new("invoices-30m", "Invoices every 30 min", "Sent invoices + receipts, incremental"),
        new("today-30m", "Current day every 30 min", "Sent invoices + receipts, today's records only"),
        new("yesterday-0030", "Previous-day close-out at 00:30", "Sent invoices + receipts, yesterday's records"),
        new("nightly-2am", "Nightly at 2:00 AM", "All entities, daily incremental"),
        new("weekday-6am", "Weekdays at 6:00 AM", "Mon–Fri morning sync"),
        new("hourly", "Hourly incremental", "All entities every hour")
    ];

    /// <summary>
    /// Four cards rebuilt by RefreshDashboardKpis after each successful list load.
    /// </summary>
    public ObservableCollection<ScheduleKpiCard> DashboardKpis { get; } = [];
    /// <summary>
    /// Preview of the editor schedule's next runs, rebuilt on every editor change by
    /// RefreshUpcomingRuns. It stays empty while the schedule is disabled.
    /// </summary>
    public ObservableCollection<ScheduleUpcomingRunItem> UpcomingRuns { get; } = [];

    /// <summary>
    /// Assigned once in the constructor. Each item calls UpdateEditorSummary when its selection
    /// changes.
    /// </summary>
    public ObservableCollection<ScheduleWeekDayItem> WeekDays { get; }

    /// <summary>
    /// Choices for the daily-time pickers. SetDailyTimeParts clamps the hour and minute into these
    /// same ranges.
    /// </summary>
    public IReadOnlyList<int> DailyHourOptions { get; } = Enumerable.Range(0, 24).ToArray();
    public IReadOnlyList<int> DailyMinuteOptions { get; } = Enumerable.Range(0, 60).ToArray();

    [ObservableProperty] private string _status = "Manage automatic synchronization schedules.";
    [ObservableProperty] private string _serviceStatus = "Windows service: not detected";
    [ObservableProperty] private bool _hasSchedules;
    [ObservableProperty] private ScheduleListItem? _selectedSchedule;

    // Editor state
    [ObservableProperty] private Guid? _editingId;
    [ObservableProperty] private string _editorTitle = "New schedule";
    [ObservableProperty] private string _editorName = "Daily incremental sync";
    [ObservableProperty] private bool _editorEnabled = true;
    [ObservableProperty] private ScheduleOptionItem<SyncSourceKind>? _selectedSource;
    [ObservableProperty] private ScheduleOptionItem<SyncDestinationKind>? _selectedDestination;
    [ObservableProperty] private ScheduleOptionItem<DateStrategy>? _selectedDateStrategy;
    /// <summary>
    /// The editor's date range defaults to the last seven days through today. These fields are used
    /// only by strategies other than SpecificDay, CurrentDay and PreviousDay.
    /// </summary>
    [ObservableProperty] private DateTime? _editorDateFrom = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime? _editorDateTo = DateTime.Today;
    [ObservableProperty] private DateTime? _editorSpecificDate = DateTime.Today;
    /// <summary>
    /// Stored as an index into DurationOptions rather than as the enum, so the picker can bind to
    /// it directly.
    /// </summary>
    [ObservableProperty] private int _selectedDurationIndex = (int)SyncDuration.Last24Hours;
    [ObservableProperty] private ScheduleOptionItem<ScheduleFrequencyType>? _selectedFrequencyType;
    [ObservableProperty] private int _editorInterval = 30;
    [ObservableProperty] private int _selectedDailyHour = 2;
    [ObservableProperty] private int _selectedDailyMinute;
    [ObservableProperty] private DateTime? _editorActiveFrom;
    [ObservableProperty] private DateTime? _editorActiveUntil;
    [ObservableProperty] private bool _editorSyncItemCodes;
    [ObservableProperty] private bool _editorSyncSentInvoices = true;
    [ObservableProperty] private bool _editorSyncReceivedInvoices;
    [ObservableProperty] private bool _editorSyncReceipts = true;
    /// <summary>
    /// Defaults for a new schedule. BuildScheduleFromEditor raises batch size, interval and max
    /// retries to at least 1 before saving.
    /// </summary>
    [ObservableProperty] private int _editorBatchSize = 500;
    [ObservableProperty] private ScheduleOptionItem<UpsertMode>? _selectedUpsertMode;
    [ObservableProperty] private int _editorMaxRetries = 4;
    [ObservableProperty] private bool _editorUseExponentialBackoff = true;
    [ObservableProperty] private string _editorSummary = string.Empty;
    /// <summary>
    /// True while a manual run is in progress. It disables both saving and running again; see
    /// OnIsRunningChanged.
    /// </summary>
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isServiceRunning;
    [ObservableProperty] private string _editorValidationMessage = string.Empty;
    [ObservableProperty] private string _nextDueLabel = "—";
    [ObservableProperty] private string _upcomingRunsCaption = string.Empty;

    /// <summary>
    /// Base arguments are the page title and an icon path string.
    /// </summary>
    public SchedulesViewModel(AppState state) : base("Schedules", "M12 2 V6 L16 10 M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2")
    {
        // Must be assigned before ResetEditor, which reads _state.Profile to choose the default
        // source.
        _state = state;
        // Built before ResetEditor runs, because ResetEditor and BuildScheduleFromEditor both
        // enumerate WeekDays. The Mon/Wed/Fri selection here matches the one ResetEditor applies.
        WeekDays =
        [
            new ScheduleWeekDayItem(DayOfWeek.Monday, "Mon", true),
            new ScheduleWeekDayItem(DayOfWeek.Tuesday, "Tue", false),
            new ScheduleWeekDayItem(DayOfWeek.Wednesday, "Wed", true),
            new ScheduleWeekDayItem(DayOfWeek.Thursday, "Thu", false),
            new ScheduleWeekDayItem(DayOfWeek.Friday, "Fri", true),
            new ScheduleWeekDayItem(DayOfWeek.Saturday, "Sat", false),
            new ScheduleWeekDayItem(DayOfWeek.Sunday, "Sun", false)
        ];
        // Lets a checkbox click on a single day update the summary, validation and preview, just
        // like a change to a generated property.
        foreach (var day in WeekDays)
            day.SetSelectionChangedHandler(UpdateEditorSummary);
        // Every property set inside ResetEditor triggers its own UpdateEditorSummary, so the
        // summary and validation are already current when the constructor returns.
        ResetEditor();
        // This is fire-and-forget, so the list fills after the constructor returns. RefreshAsync
        // reports its own failures in Status.
        _ = RefreshAsync();
    }

    public string ProfileName => _state.Profile.Name;
    /// <summary>
    /// Save needs an empty validation message and no manual run in progress. Both inputs raise
    /// change notifications for this property and re-query SaveScheduleCommand.
    /// </summary>
    public bool CanSaveEditor => string.IsNullOrEmpty(EditorValidationMessage) && !IsRunning;
    public bool HasValidationIssue => !string.IsNullOrEmpty(EditorValidationMessage);

    /// <summary>
    /// These visibility flags are computed rather than stored, so OnSelectedFrequencyTypeChanged
    /// and OnSelectedDateStrategyChanged raise their change notifications by hand.
    /// </summary>
    public bool ShowIntervalFields => SelectedFrequencyType?.Value is ScheduleFrequencyType.EveryMinutes or ScheduleFrequencyType.EveryHours or ScheduleFrequencyType.CustomInterval;
    public bool ShowDailyTimeFields => SelectedFrequencyType?.Value is ScheduleFrequencyType.Daily or ScheduleFrequencyType.Weekly;
    public bool ShowWeeklyDayFields => SelectedFrequencyType?.Value == ScheduleFrequencyType.Weekly;
    public bool ShowDateRangeFields => SelectedDateStrategy?.Value == DateStrategy.DateRange;
    public bool ShowDurationFields => SelectedDateStrategy?.Value == DateStrategy.Duration;
    public bool ShowSpecificDayFields => SelectedDateStrategy?.Value == DateStrategy.SpecificDay;

    /// <summary>
    /// With no frequency selected the label falls back to the generic "Interval".
    /// </summary>
    public string IntervalLabel => SelectedFrequencyType?.Value switch
    {
        ScheduleFrequencyType.EveryHours => "Hours",
        ScheduleFrequencyType.EveryMinutes or ScheduleFrequencyType.CustomInterval => "Minutes",
        _ => "Interval"
    };

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Claims a new generation before any await, so a refresh started later will always hold a
        // higher number than this one.
        var generation = ++_refreshGeneration;
        // The list is emptied before loading, so it shows no rows while the load is awaited.
        Schedules.Clear();
        IReadOnlyList<SynchronizationSchedule> schedules;
        try
        {
            schedules = await _manager.ListAsync();
            // A newer refresh has cleared the list since this one started, and its rows replace
            // these.
            if (generation != _refreshGeneration)
                return;
        }
        catch (Exception ex)
        {
            // The exception message passes through ConnectionStringRedactor before it is shown.
            // The full exception goes only to the log.
            Status = "Could not load schedules: " + ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Failed to load schedules");
            return;
        }
        foreach (var schedule in schedules)
            Schedules.Add(new ScheduleListItem(schedule));
        // HasSchedules, Status, the service status and the KPIs are updated only after a
        // successful, current load. A failed load leaves them unchanged apart from Status.
        HasSchedules = Schedules.Count > 0;
        Status = HasSchedules
            ? $"{Schedules.Count} schedule(s) configured."
            : "No schedules yet — create one below to enable automatic synchronization.";
        RefreshServiceStatus();
        // The KPIs are computed from the loaded domain objects rather than the list rows.
        RefreshDashboardKpis(schedules);
    }

    [RelayCommand]
    private void ApplyPreset(SchedulePresetItem? preset)
    {
        if (preset is null) return;
        // A preset always starts a new schedule, even if a stored one was open. The next save
        // therefore gets a fresh Id from BuildScheduleFromEditor.
        EditingId = null;
        EditorTitle = "New schedule";
        switch (preset.Id)
        {
            case "invoices-30m":
                EditorName = "Invoices every 30 minutes";
                // FrequencyTypes and DateStrategies are indexed by their fixed list order; the
                // trailing notes name the entries those indices select.
                SelectedFrequencyType = FrequencyTypes[0];       // EveryMinutes
                EditorInterval = 30;
                EditorSyncItemCodes = false;
                EditorSyncSentInvoices = true;
                EditorSyncReceivedInvoices = false;
                EditorSyncReceipts = true;
                SelectedDateStrategy = DateStrategies[0];        // SinceLastSuccessful
                break;
            case "today-30m":
                EditorName = "Current-day sync every 30 minutes";
                SelectedFrequencyType = FrequencyTypes[0];
                EditorInterval = 30;
                EditorSyncItemCodes = false;
                EditorSyncSentInvoices = true;
                EditorSyncReceivedInvoices = false;
                EditorSyncReceipts = true;
                // Looked up by value rather than by index, since CurrentDay is not at a fixed
                // documented position here.
                SelectedDateStrategy = DateStrategies.First(d => d.Value == DateStrategy.CurrentDay);
                break;
            case "yesterday-0030":
                EditorName = "Previous-day close-out";
                SelectedFrequencyType = FrequencyTypes[2];       // Daily
                // A Daily preset sets only the time. The interval keeps whatever value it already
                // had.
                SetDailyTimeParts(0, 30);
                EditorSyncItemCodes = false;
                EditorSyncSentInvoices = true;
                EditorSyncReceivedInvoices = false;
                EditorSyncReceipts = true;
                SelectedDateStrategy = DateStrategies.First(d => d.Value == DateStrategy.PreviousDay);
                break;
            case "nightly-2am":
                EditorName = "Nightly sync at 2:00 AM";
                SelectedFrequencyType = FrequencyTypes[2];       // Daily
                SetDailyTimeParts(2, 0);
                EditorSyncItemCodes = EditorSyncSentInvoices = EditorSyncReceivedInvoices = EditorSyncReceipts = true;
                SelectedDateStrategy = DateStrategies[0];
                break;
            case "weekday-6am":
                EditorName = "Weekday morning sync";
                SelectedFrequencyType = FrequencyTypes[3];       // Weekly
                SetDailyTimeParts(6, 0);
                // DayOfWeek numbers Sunday as 0 and Monday to Saturday as 1–6, so this range
                // selects exactly Monday to Friday. This preset sets only sent invoices and
                // receipts to true; item codes and received invoices keep their previous values.
                foreach (var day in WeekDays)
                    day.IsSelected = day.Day >= DayOfWeek.Monday && day.Day <= DayOfWeek.Friday;
                EditorSyncSentInvoices = EditorSyncReceipts = true;
                SelectedDateStrategy = DateStrategies[0];
                break;
            case "hourly":
                EditorName = "Hourly incremental sync";
                SelectedFrequencyType = FrequencyTypes[1];       // EveryHours
                EditorInterval = 1;
                EditorSyncItemCodes = EditorSyncSentInvoices = EditorSyncReceivedInvoices = EditorSyncReceipts = true;
                SelectedDateStrategy = DateStrategies[0];
                break;
        }
        // The property setters above already refreshed the summary, but week-day selections made
        // through IsSelected in the loop may not raise a generated change handler, so the summary
        // is rebuilt once more here.
        UpdateEditorSummary();
        // Status is set last so it replaces any message produced while the fields changed.
        Status = $"Applied preset: {preset.Name}";
    }

    /// <summary>
    /// The chained assignment sets each property in turn, and every setter runs its own change
    /// handler, so the summary is rebuilt once per property.
    /// </summary>
    [RelayCommand]
    private void SelectAllEntities() => EditorSyncItemCodes =
        EditorSyncSentInvoices =
        EditorSyncReceivedInvoices =
        EditorSyncReceipts = true;

    [RelayCommand]
    private void ClearEntities() => EditorSyncItemCodes =
        EditorSyncSentInvoices =
        EditorSyncReceivedInvoices =
        EditorSyncReceipts = false;

    [RelayCommand]
    private void SelectWeekdays()
    {
        // Uses the same Monday..Friday numeric range as the weekday preset, giving five days.
        foreach (var day in WeekDays)
            day.IsSelected = day.Day is >= DayOfWeek.Monday and <= DayOfWeek.Friday;
        UpdateEditorSummary();
    }

    [RelayCommand]
    private void SelectAllDays()
    {
        foreach (var day in WeekDays)
            day.IsSelected = true;
        UpdateEditorSummary();
    }

    [RelayCommand]
    private void ClearWeekdays()
    {
        foreach (var day in WeekDays)
            day.IsSelected = false;
        UpdateEditorSummary();
    }

    partial void OnSelectedScheduleChanged(ScheduleListItem? value)
    {
        // Selecting the row of the schedule already open in the editor does not reload it, so
        // unsaved edits survive when EditSchedule or a refresh re-selects the same row. A null
        // selection leaves the editor untouched.
        if (value is not null && value.Schedule.Id != EditingId)
            LoadEditor(value.Schedule);
    }
    partial void OnEditorNameChanged(string value) => UpdateEditorSummary();
    partial void OnEditorEnabledChanged(bool value) => UpdateEditorSummary();
    partial void OnSelectedSourceChanged(ScheduleOptionItem<SyncSourceKind>? value)
    {
        // Last-successful-sync is not kept for a Third-Party API source, so switching to that
        // source moves the strategy to CurrentDay. The other strategies are left as they are.
        // A third-party source synchronizes through the REST API destination, so it selects that.
        if (value?.Value == SyncSourceKind.ThirdPartyApi && SelectedDateStrategy?.Value == DateStrategy.SinceLastSuccessful)
            SelectedDateStrategy = DateStrategies.First(d => d.Value == DateStrategy.CurrentDay);
        if (value?.Value == SyncSourceKind.ThirdPartyApi)
            SelectedDestination = Destinations.First(d => d.Value == SyncDestinationKind.RestApi);
        UpdateEditorSummary();
    }
    partial void OnSelectedDestinationChanged(ScheduleOptionItem<SyncDestinationKind>? value) => UpdateEditorSummary();
    /// <summary>
    /// Besides updating visibility, a strategy change changes which editor dates
    /// BuildScheduleFromEditor uses, so the summary and validation are rebuilt too.
    /// </summary>
    partial void OnSelectedDateStrategyChanged(ScheduleOptionItem<DateStrategy>? value)
    {
        OnPropertyChanged(nameof(ShowDateRangeFields));
        OnPropertyChanged(nameof(ShowDurationFields));
        OnPropertyChanged(nameof(ShowSpecificDayFields));
        UpdateEditorSummary();
    }
    partial void OnEditorDateFromChanged(DateTime? value) => UpdateEditorSummary();
    partial void OnEditorDateToChanged(DateTime? value) => UpdateEditorSummary();
    partial void OnEditorSpecificDateChanged(DateTime? value) => UpdateEditorSummary();
    partial void OnSelectedDurationIndexChanged(int value) => UpdateEditorSummary();
    partial void OnSelectedFrequencyTypeChanged(ScheduleOptionItem<ScheduleFrequencyType>? value)
    {
        OnPropertyChanged(nameof(ShowIntervalFields));
        OnPropertyChanged(nameof(ShowDailyTimeFields));
        OnPropertyChanged(nameof(ShowWeeklyDayFields));
        OnPropertyChanged(nameof(IntervalLabel));
        // When the time pickers become visible, the current hour and minute are clamped into 0–23
        // and 0–59. For example, a stored hour of 25 becomes 23.
        if (ShowDailyTimeFields)
            NormalizeDailyTimeParts();
        UpdateEditorSummary();
    }
    partial void OnEditorIntervalChanged(int value) => UpdateEditorSummary();
    partial void OnSelectedDailyHourChanged(int value) => UpdateEditorSummary();
    partial void OnSelectedDailyMinuteChanged(int value) => UpdateEditorSummary();
    partial void OnEditorActiveFromChanged(DateTime? value) => UpdateEditorSummary();
    partial void OnEditorActiveUntilChanged(DateTime? value) => UpdateEditorSummary();
    partial void OnEditorSyncItemCodesChanged(bool value) => UpdateEditorSummary();
    partial void OnEditorSyncSentInvoicesChanged(bool value) => UpdateEditorSummary();
    partial void OnEditorSyncReceivedInvoicesChanged(bool value) => UpdateEditorSummary();
    partial void OnEditorSyncReceiptsChanged(bool value) => UpdateEditorSummary();
    partial void OnSelectedUpsertModeChanged(ScheduleOptionItem<UpsertMode>? value) => UpdateEditorSummary();
    /// <summary>
    /// The generated commands do not re-query CanExecute on their own. Both depend on IsRunning:
    /// Save through CanSaveEditor, and RunNow through CanRunNow.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSaveEditor));
        SaveScheduleCommand.NotifyCanExecuteChanged();
        RunNowCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Raised for every change in validation, so the Save button enables or disables as soon as the
    /// fields become valid or invalid.
    /// </summary>
    partial void OnEditorValidationMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasValidationIssue));
        OnPropertyChanged(nameof(CanSaveEditor));
        SaveScheduleCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void NewSchedule()
    {
        // Clearing EditingId first means ResetEditor's summary rebuilds treat the editor as a new
        // schedule, and the null SelectedSchedule does not trigger LoadEditor.
        EditingId = null;
        EditorTitle = "New schedule";
        SelectedSchedule = null;
        ResetEditor();
        Status = "Creating a new schedule.";
    }

    [RelayCommand]
    private void EditSchedule(ScheduleListItem? item)
    {
        if (item is null) return;
        // Loading before selecting sets EditingId to the item's Id. OnSelectedScheduleChanged then
        // sees the same Id and does not load a second time.
        LoadEditor(item.Schedule);
        SelectedSchedule = item;
        Status = $"Editing schedule: {item.Name}";
    }

    [RelayCommand(CanExecute = nameof(CanSaveEditor))]
    private async Task SaveScheduleAsync()
    {
        try
        {
            // The built schedule takes EditingId as its Id, so saving an open schedule targets the
            // same stored record. Without an EditingId it gets a fresh Id and a computed
            // NextRunUtc.
            var schedule = BuildScheduleFromEditor();
            var validationError = ValidateEditor(schedule);
            if (validationError is not null)
            {
                EditorValidationMessage = validationError;
                Status = validationError;
                return;
            }
            EditorValidationMessage = string.Empty;
            // The stored copy supplies the run stamps the editor does not hold. An enabled
            // schedule gets a next run recomputed from now, so frequency edits take effect. A
            // disabled one keeps its stored next run.
            var existing = EditingId is null ? null : await _manager.GetAsync(EditingId.Value);
            if (existing is not null)
            {
                schedule.LastRunUtc = existing.LastRunUtc;
                schedule.LastRunStatus = existing.LastRunStatus;
                schedule.NextRunUtc = schedule.Enabled
                    ? schedule.Frequency.ComputeNextRun(DateTimeOffset.UtcNow, schedule.ActiveFrom)
                    : existing.NextRunUtc;
            }
            else if (schedule.NextRunUtc is null)
                schedule.NextRunUtc = schedule.Frequency.ComputeNextRun(DateTimeOffset.UtcNow, schedule.ActiveFrom);

            await _manager.SaveAsync(schedule);
            // RefreshAsync writes its own Status, so the saved message is assigned after it.
            // EditingId is set again so that the next save updates this record rather than
            // creating another.
            await RefreshAsync();
            EditingId = schedule.Id;
            EditorTitle = $"Edit schedule · {schedule.Name}";
            Status = $"Saved: {schedule.HumanReadableSummary()}";
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Failed to save schedule");
        }
    }

    [RelayCommand]
    private async Task ToggleScheduleAsync(ScheduleListItem? item)
    {
        if (item is null) return;
        // The list row's schedule object is changed in place and then saved. Enabling recomputes
        // the next run from now; disabling keeps the previous NextRunUtc.
        item.Schedule.Enabled = !item.Schedule.Enabled;
        if (item.Schedule.Enabled)
            item.Schedule.NextRunUtc = item.Schedule.Frequency.ComputeNextRun(DateTimeOffset.UtcNow, item.Schedule.ActiveFrom);
        // The list is reloaded only if the save succeeded. On failure, TrySaveAsync has already
        // put the message in Status.
        if (await TrySaveAsync(item.Schedule))
            await RefreshAsync();
    }

    /// <summary>Saves through the manager; a failure is shown in Status instead of escaping the command.</summary>
    private async Task<bool> TrySaveAsync(SynchronizationSchedule schedule)
    {
        try
        {
            await _manager.SaveAsync(schedule);
            return true;
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Failed to save schedule");
            return false;
        }
    }

    [RelayCommand]
    private async Task DeleteScheduleAsync(ScheduleListItem? item)
    {
        if (item is null) return;
        // A modal box blocks until answered, and only Yes goes on to delete.
        var confirm = MessageBox.Show(
            $"Delete schedule \"{item.Name}\"? This cannot be undone.", "Delete schedule",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await _manager.DeleteAsync(item.Schedule.Id);
        }
        catch (Exception ex)
        {
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Warning(ex, "Failed to delete schedule");
            return;
        }
        // If the deleted schedule is open in the editor, the editor is reset to a new schedule so
        // it no longer carries the removed Id.
        if (EditingId == item.Schedule.Id)
            NewSchedule();
        await RefreshAsync();
        // Set after RefreshAsync because the refresh replaces Status with the schedule count.
        Status = $"Deleted schedule: {item.Name}";
    }

    [RelayCommand]
    private async Task DuplicateScheduleAsync(ScheduleListItem? item)
    {
        if (item is null) return;
        // The clone gets a new Id and its own copies of the entity and weekday sets, so editing it
        // never changes the source schedule's collections. Last-run stamps are not copied.
        var clone = CloneSchedule(item.Schedule);
        clone.Name = $"{item.Name} (copy)";
        // The next run is computed from now rather than copied from the source.
        clone.NextRunUtc = clone.Frequency.ComputeNextRun(DateTimeOffset.UtcNow, clone.ActiveFrom);
        if (!await TrySaveAsync(clone))
            return;
        await RefreshAsync();
        // Opens the copy in the editor after the list reload, so EditingId points at the new Id
        // and a following save updates the copy.
        LoadEditor(clone);
        Status = $"Duplicated schedule as: {clone.Name}";
    }

    /// <summary>Runs the selected stored schedule immediately, or — when triggered from the editor — runs the
    /// editor's current settings of an already saved schedule.</summary>
    [RelayCommand(CanExecute = nameof(CanRunNow))]
    private async Task RunNowAsync(ScheduleListItem? item)
    {
        // With no list item, the run uses the editor's fields, and only a schedule that has
        // already been saved may run that way.
        if (item is null && EditingId is null)
        {
            Status = "Save the schedule before running it from the editor.";
            return;
        }
        // For the editor case, the built schedule carries EditingId as its Id, which the stamping
        // step below uses to find the stored record.
        var schedule = item?.Schedule ?? BuildScheduleFromEditor();
        // The same checks as saving apply, including the current profile's third-party provider. A
        // failing list item also shows its message in the editor's validation line.
        var validationError = ValidateEditor(schedule);
        if (validationError is not null)
        {
            EditorValidationMessage = validationError;
            Status = validationError;
            return;
        }

        Status = item is not null ? $"Running schedule '{item.Name}' now…" : "Running the schedule currently in the editor…";
        // Raising IsRunning disables both Save and Run until the finally block clears it,
        // including when the engine throws.
        IsRunning = true;
        RunNowCommand.NotifyCanExecuteChanged();
        try
        {
            // The schedule is turned into a run scope and executed against the profile that is
            // current now, not the ProfileName stored on the schedule.
            var scope = schedule.ToScope();
            var result = await _engine.ExecuteAsync(_state.Profile, scope);
            // The stamps go onto the schedule as stored now, found by the Id that ran, so the
            // editor's unsaved settings stay unsaved, another schedule opened meanwhile is not
            // stamped, and one deleted meanwhile is not written back.
            var stored = await _manager.GetAsync(schedule.Id);
            schedule = stored ?? schedule;
            // The run stamps and the next run are written onto the schedule object itself.
            schedule.LastRunUtc = DateTimeOffset.UtcNow;
            // The status text comes from the engine job's status enum name.
            schedule.LastRunStatus = result.Job.Status.ToString();
            schedule.NextRunUtc = schedule.Frequency.ComputeNextRun(DateTimeOffset.UtcNow, schedule.ActiveFrom);
            // The run result is persisted only for a schedule that is still in storage.
            if (stored is not null)
                await _manager.SaveAsync(schedule);
            // Refreshing before setting Status keeps the run summary from being replaced by the
            // refresh's count message.
            await RefreshAsync();
            Status = SyncErrorMessages.ManualRunSummary(result);
        }
        catch (Exception ex)
        {
            // When an exception occurs nothing is stamped or saved. The redacted message goes to
            // Status and the full error goes to the log.
            Status = ConnectionStringRedactor.Redact(ex.Message);
            Log.Error(ex, "Manual schedule run failed");
        }
        finally
        {
            IsRunning = false;
            RunNowCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Used as the CanExecute of RunNowCommand, which must be re-queried whenever IsRunning
    /// changes.
    /// </summary>
    private bool CanRunNow() => !IsRunning;

    private void ResetEditor()
    {
        EditorName = "Daily incremental sync";
        EditorEnabled = true;
        // Destination and strategy are set before the source. When the source handler then fires
        // for a Third-Party API source, its switch to REST API and CurrentDay is not overwritten
        // by these two lines.
        SelectedDestination = Destinations[0];
        SelectedDateStrategy = DateStrategies[0];
        // The default source follows the profile's configured third-party source kind, and falls
        // back to the first listed source.
        SelectedSource = Sources.FirstOrDefault(s => s.Value == _state.Profile.ThirdPartyApi.SourceKind) ?? Sources[0];
        EditorDateFrom = DateTime.Today.AddDays(-7);
        EditorDateTo = DateTime.Today;
        EditorSpecificDate = DateTime.Today;
        SelectedDurationIndex = (int)SyncDuration.Last24Hours;
        // ResetEditor does not change EditingId or EditorTitle. Callers set those first.
        SelectedFrequencyType = FrequencyTypes[2]; // Daily
        EditorInterval = 30;
        SetDailyTimeParts(2, 0);
        EditorActiveFrom = null;
        EditorActiveUntil = null;
        EditorSyncItemCodes = false;
        EditorSyncSentInvoices = true;
        EditorSyncReceivedInvoices = false;
        EditorSyncReceipts = true;
        EditorBatchSize = 500;
        SelectedUpsertMode = UpsertModes[0];
        EditorMaxRetries = 4;
        EditorUseExponentialBackoff = true;
        foreach (var day in WeekDays)
            day.IsSelected = day.Day is DayOfWeek.Monday or DayOfWeek.Wednesday or DayOfWeek.Friday;
        UpdateEditorSummary();
    }

    /// <summary>
    /// Fills every editor field from a stored schedule. Each setter rebuilds the summary along the
    /// way, and the loop over days needs the final explicit rebuild.
    /// </summary>
    private void LoadEditor(SynchronizationSchedule schedule)
    {
        EditingId = schedule.Id;
        EditorTitle = $"Edit schedule · {schedule.Name}";
        EditorName = schedule.Name;
        EditorEnabled = schedule.Enabled;
        // The source is set before destination and strategy, so that the stored values win over
        // any adjustment the source handler makes for a Third-Party API source.
        SelectedSource = Sources.FirstOrDefault(s => s.Value == schedule.Source) ?? Sources[0];
        SelectedDestination = Destinations.FirstOrDefault(d => d.Value == schedule.Destination) ?? Destinations[0];
        SelectedDateStrategy = DateStrategies.FirstOrDefault(d => d.Value == schedule.DateStrategy) ?? DateStrategies[0];
        // For SpecificDay the stored ScopeDateFrom is the chosen day, shown as a local date. The
        // range fields are left as they were in that case.
        if (schedule.DateStrategy == DateStrategy.SpecificDay)
            EditorSpecificDate = schedule.ScopeDateFrom?.LocalDateTime.Date ?? DateTime.Today;
        else
        {
            EditorDateFrom = schedule.ScopeDateFrom?.LocalDateTime;
            // A stored To is the last tick of its day. BuildScheduleFromEditor takes its .Date and
            // extends it to the day's end again, so loading and saving it keeps the same value.
            EditorDateTo = schedule.ScopeDateTo?.LocalDateTime;
        }
        // The enum value becomes the picker index, which assumes the enum order matches
        // DurationOptions.
        SelectedDurationIndex = (int)schedule.ScopeDuration;
        SelectedFrequencyType = FrequencyTypes.FirstOrDefault(f => f.Value == schedule.Frequency.Type) ?? FrequencyTypes[0];
        EditorInterval = schedule.Frequency.Interval;
        // A schedule without a daily time shows 2:00 in the pickers.
        SetDailyTimeParts(schedule.Frequency.DailyTime?.Hour ?? 2, schedule.Frequency.DailyTime?.Minute ?? 0);
        EditorActiveFrom = schedule.ActiveFrom?.LocalDateTime;
        EditorActiveUntil = schedule.ActiveUntil?.LocalDateTime;
        EditorSyncItemCodes = schedule.EntityTypes.Contains(MigrationModule.ItemCodes);
        EditorSyncSentInvoices = schedule.EntityTypes.Contains(MigrationModule.SentInvoices);
        EditorSyncReceivedInvoices = schedule.EntityTypes.Contains(MigrationModule.ReceivedInvoices);
        EditorSyncReceipts = schedule.EntityTypes.Contains(MigrationModule.Receipts);
        EditorBatchSize = schedule.BatchSize;
        SelectedUpsertMode = UpsertModes.FirstOrDefault(u => u.Value == schedule.UpsertMode) ?? UpsertModes[0];
        EditorMaxRetries = schedule.RetryPolicy.MaxAttempts;
        EditorUseExponentialBackoff = schedule.RetryPolicy.UseExponentialBackoff;
        foreach (var day in WeekDays)
            day.IsSelected = schedule.Frequency.DaysOfWeek.Contains(day.Day);
        UpdateEditorSummary();
    }

    /// <summary>
    /// Builds a new schedule object from the editor fields without touching storage.
    /// UpdateEditorSummary, SaveScheduleAsync and RunNowAsync all call it, so it must stay free of
    /// side effects on the view model.
    /// </summary>
    private SynchronizationSchedule BuildScheduleFromEditor()
    {
        // Each ticked entity box adds one module. An empty set is rejected later by
        // ValidateEditor.
        var entityTypes = new HashSet<MigrationModule>();
        if (EditorSyncItemCodes) entityTypes.Add(MigrationModule.ItemCodes);
        if (EditorSyncSentInvoices) entityTypes.Add(MigrationModule.SentInvoices);
        if (EditorSyncReceivedInvoices) entityTypes.Add(MigrationModule.ReceivedInvoices);
        if (EditorSyncReceipts) entityTypes.Add(MigrationModule.Receipts);

        var frequencyType = SelectedFrequencyType?.Value ?? ScheduleFrequencyType.Daily;
        // Weekdays are collected whatever the frequency type, so the stored set keeps the
        // selection even for non-weekly schedules.
        var selectedDays = WeekDays.Where(d => d.IsSelected).Select(d => d.Day).ToHashSet();

        var strategy = SelectedDateStrategy?.Value ?? DateStrategy.SinceLastSuccessful;

        // Dates become DateTimeOffsets at the local offset. SpecificDay stores the chosen day's
        // midnight as From. CurrentDay and PreviousDay store no dates. Every other strategy keeps
        // the editor's From as picked.
        DateTimeOffset? dateFrom = strategy switch
        {
            DateStrategy.SpecificDay => new DateTimeOffset((EditorSpecificDate ?? DateTime.Today).Date),
            DateStrategy.CurrentDay or DateStrategy.PreviousDay => null,
            _ => EditorDateFrom is null ? null : new DateTimeOffset(EditorDateFrom.Value)
        };
        // To is pushed to the last tick of its day, so a range ending on day D includes all of D.
        // A To of D at 00:00 becomes D at 23:59:59.9999999.
        DateTimeOffset? dateTo = strategy is DateStrategy.SpecificDay or DateStrategy.CurrentDay or DateStrategy.PreviousDay
            ? null
            : EditorDateTo is null ? null : new DateTimeOffset(EditorDateTo.Value.Date.AddDays(1).AddTicks(-1));

        // The profile name is written to both ProfileName and ConfigId. The clamps and minimums
        // below keep out-of-range picker values from reaching storage.
        var schedule = new SynchronizationSchedule
        {
            Id = EditingId ?? Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(EditorName) ? "New schedule" : EditorName.Trim(),
            Enabled = EditorEnabled,
            ProfileName = _state.Profile.Name,
            ConfigId = _state.Profile.Name,
            Source = SelectedSource?.Value ?? SyncSourceKind.Mssql,
            Destination = SelectedDestination?.Value ?? SyncDestinationKind.Database,
            DateStrategy = strategy,
            ScopeDateFrom = dateFrom,
            ScopeDateTo = dateTo,
            ScopeDuration = (SyncDuration)Math.Clamp(SelectedDurationIndex, 0, 5),
            EntityTypes = entityTypes,
            BatchSize = Math.Max(1, EditorBatchSize),
            UpsertMode = SelectedUpsertMode?.Value ?? UpsertMode.Skip,
            ActiveFrom = EditorActiveFrom is null ? null : new DateTimeOffset(EditorActiveFrom.Value),
            ActiveUntil = EditorActiveUntil is null ? null : new DateTimeOffset(EditorActiveUntil.Value.Date.AddDays(1).AddTicks(-1)),
            Frequency = new ScheduleFrequency
            {
                Type = frequencyType,
                Interval = Math.Max(1, EditorInterval),
                DailyTime = new TimeOnly(Math.Clamp(SelectedDailyHour, 0, 23), Math.Clamp(SelectedDailyMinute, 0, 59)),
                DaysOfWeek = selectedDays
            },
            RetryPolicy = new SyncRetryPolicy
            {
                MaxAttempts = Math.Max(1, EditorMaxRetries),
                UseExponentialBackoff = EditorUseExponentialBackoff
            }
        };
        // Only a new schedule gets a next run here. For an existing Id, SaveScheduleAsync decides
        // from the stored copy.
        if (EditingId is null)
            schedule.NextRunUtc = schedule.Frequency.ComputeNextRun(DateTimeOffset.UtcNow, schedule.ActiveFrom);
        return schedule;
    }

    /// <summary>
    /// The copy keeps every setting but gets a new Id. Its collections and nested frequency and
    /// retry objects are new instances. Run stamps and NextRunUtc are left for the caller.
    /// </summary>
    private static SynchronizationSchedule CloneSchedule(SynchronizationSchedule source)
        => new()
        {
            Id = Guid.NewGuid(),
            Name = source.Name,
            Enabled = source.Enabled,
            ProfileName = source.ProfileName,
            ConfigId = source.ConfigId,
            Source = source.Source,
            Destination = source.Destination,
            DateStrategy = source.DateStrategy,
            ScopeDateFrom = source.ScopeDateFrom,
            ScopeDateTo = source.ScopeDateTo,
            ScopeDuration = source.ScopeDuration,
            EntityTypes = [.. source.EntityTypes],
            BatchSize = source.BatchSize,
            UpsertMode = source.UpsertMode,
            ActiveFrom = source.ActiveFrom,
            ActiveUntil = source.ActiveUntil,
            Frequency = new ScheduleFrequency
            {
                Type = source.Frequency.Type,
                Interval = source.Frequency.Interval,
                DailyTime = source.Frequency.DailyTime,
                DaysOfWeek = [.. source.Frequency.DaysOfWeek]
            },
            RetryPolicy = new SyncRetryPolicy
            {
                MaxAttempts = source.RetryPolicy.MaxAttempts,
                UseExponentialBackoff = source.RetryPolicy.UseExponentialBackoff,
                InitialDelay = source.RetryPolicy.InitialDelay,
                MaxDelay = source.RetryPolicy.MaxDelay
            }
        };

    /// <summary>
    /// The single point that all editor change handlers call. An empty validation message means
    /// valid, and that drives CanSaveEditor and the Save command.
    /// </summary>
    private void UpdateEditorSummary()
    {
        var schedule = BuildScheduleFromEditor();
        EditorSummary = schedule.HumanReadableSummary();
        EditorValidationMessage = ValidateEditor(schedule) ?? string.Empty;
        RefreshUpcomingRuns(schedule);
        OnPropertyChanged(nameof(CanSaveEditor));
        SaveScheduleCommand.NotifyCanExecuteChanged();
    }

    private void RefreshUpcomingRuns(SynchronizationSchedule schedule)
    {
        UpcomingRuns.Clear();
        UpcomingRunsCaption = string.Empty;

        // A disabled schedule shows no preview and no caption.
        if (!schedule.Enabled)
            return;

        var runCount = ResolveUpcomingRunCount(schedule);
        // Runs are computed from now and limited by the active window, so an ended window can
        // yield fewer runs than requested, or none.
        var upcoming = schedule.Frequency.ComputeUpcomingRuns(
            DateTimeOffset.UtcNow,
            runCount,
            schedule.ActiveFrom,
            schedule.ActiveUntil);

        // Preview numbering starts at 1. The caption uses "run" for one entry and "runs"
        // otherwise.
        var index = 1;
        foreach (var run in upcoming)
            UpcomingRuns.Add(new ScheduleUpcomingRunItem(index++, run));

        UpcomingRunsCaption = upcoming.Count > 0
            ? $"Showing the next {upcoming.Count} scheduled run{(upcoming.Count == 1 ? "" : "s")}."
            : string.Empty;
    }

    /// <summary>
    /// Non-weekly schedules preview five runs. Weekly ones preview at least five and at most
    /// fourteen: two selected days give 5, and seven days give 7. An empty day set falls back to 5.
    /// </summary>
    private static int ResolveUpcomingRunCount(SynchronizationSchedule schedule)
    {
        if (schedule.Frequency.Type != ScheduleFrequencyType.Weekly)
            return 5;

        var weeklyRuns = schedule.Frequency.DaysOfWeek.Count;
        return weeklyRuns <= 0 ? 5 : Math.Min(14, Math.Max(5, weeklyRuns));
    }

    private void RefreshDashboardKpis(IReadOnlyList<SynchronizationSchedule> schedules)
    {
        DashboardKpis.Clear();
        // Paused means stored but disabled, so Enabled plus Paused always equals Total.
        var enabled = schedules.Count(s => s.Enabled);
        var paused = schedules.Count - enabled;
        // The earliest NextRunUtc among enabled schedules. That value can already be in the past
        // if a run is overdue.
        var nextDue = schedules
            .Where(s => s.Enabled && s.NextRunUtc is not null)
            .OrderBy(s => s.NextRunUtc)
            .FirstOrDefault();

        // NextDueLabel is stored as a property because the page shows it outside the card as well.
        NextDueLabel = nextDue?.NextRunUtc is null
            ? "No upcoming runs"
            : RelativeTimeFormatter.FormatUntil(nextDue.NextRunUtc);

        DashboardKpis.Add(new ScheduleKpiCard("Total", schedules.Count.ToString(), null, "NeutralBrush"));
        DashboardKpis.Add(new ScheduleKpiCard("Enabled", enabled.ToString(), null, "SuccessBrush"));
        DashboardKpis.Add(new ScheduleKpiCard("Paused", paused.ToString(), null, "WarningBrush"));
        DashboardKpis.Add(new ScheduleKpiCard("Next due", NextDueLabel, null, "AccentBrush"));
    }

    /// <summary>
    /// Checks run in this order, and the first failure is the message returned. Null means the
    /// schedule may be saved or run.
    /// </summary>
    private string? ValidateEditor(SynchronizationSchedule schedule)
    {
        if (schedule.EntityTypes.Count == 0)
            return "Select at least one entity to synchronize.";
        if (schedule.Source == SyncSourceKind.ThirdPartyApi
            && _state.Profile.ThirdPartyApi.ConfigurationId == Guid.Empty)
            return "Third-Party API source requires a provider — select one on the Connections page first.";
        if (schedule.Frequency.Type == ScheduleFrequencyType.Weekly && schedule.Frequency.DaysOfWeek.Count == 0)
            return "Select at least one weekday for a weekly schedule.";
        // Compared only for DateRange and only when both ends are set. Because To is extended to
        // the end of its day, a From and To on the same day pass this check.
        if (schedule.DateStrategy == DateStrategy.DateRange
            && schedule.ScopeDateFrom is not null && schedule.ScopeDateTo is not null
            && schedule.ScopeDateFrom > schedule.ScopeDateTo)
            return "Scope date range: 'From' must be before 'To'.";
        if (schedule.DateStrategy == DateStrategy.SpecificDay && schedule.ScopeDateFrom is null)
            return "Pick the day to synchronize for the specific-day scope.";
        if (schedule.ActiveFrom is not null && schedule.ActiveUntil is not null && schedule.ActiveFrom > schedule.ActiveUntil)
            return "Active window: start date must be before end date.";
        // Editor-built schedules already have an interval of at least 1. This check matters for
        // stored schedules passed in by RunNowAsync.
        if (schedule.Frequency.Interval < 1)
            return "Interval must be at least 1.";
        return null;
    }

    /// <summary>
    /// Clamps into the picker ranges. For example, (24, 75) becomes (23, 59).
    /// </summary>
    private void SetDailyTimeParts(int hour, int minute)
    {
        SelectedDailyHour = Math.Clamp(hour, 0, 23);
        SelectedDailyMinute = Math.Clamp(minute, 0, 59);
    }

    private void NormalizeDailyTimeParts()
        => SetDailyTimeParts(SelectedDailyHour, SelectedDailyMinute);

    /// <summary>Windows status of the background service (CalbeLor.LegacyMigrator.Service, registered as <see cref="ServiceName"/>) that executes due schedules.</summary>
    private void RefreshServiceStatus()
    {
        try
        {
            // The controller is disposed after the status read. Any exception, including the one
            // Status throws when no service has this name, is reported as not installed.
            using var controller = new System.ServiceProcess.ServiceController(ServiceName);
            IsServiceRunning = controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            ServiceStatus = controller.Status switch
            {
                System.ServiceProcess.ServiceControllerStatus.Running =>
                    "Windows service is running — due schedules execute automatically in the background.",
                System.ServiceProcess.ServiceControllerStatus.Stopped =>
                    $"Windows service is stopped — start the {ServiceName} service to enable automatic runs.",
                _ => $"Windows service status: {controller.Status}"
            };
        }
        catch
        {
            IsServiceRunning = false;
            ServiceStatus = $"Windows service is not installed — publish CalbeLor.LegacyMigrator.Service and register it as {ServiceName}.";
        }
    }

    /// <summary>
    /// Every visit to the page reloads the list without waiting. The generation counter drops
    /// results from an earlier refresh still in flight.
    /// </summary>
    public void OnNavigatedTo() => _ = RefreshAsync();
}
