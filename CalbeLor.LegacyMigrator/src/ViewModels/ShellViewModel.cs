/*
 * Root view model of the main window. It creates one AppState that every page view model shares,
 * the page and sidebar collections, the theme choices and an update center. Navigate checks each
 * page against the state's unlock rules and redirects locked requests to the page the migration
 * lifecycle names next. It watches the state so that the first completion of Connections, while
 * that page is open, moves the user to the Command Center. Log warnings and errors are marshalled
 * to the UI thread and added to the activity feed. Dispose must run when the window closes,
 * because ThemeManager's static event would otherwise keep this instance alive.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.DesktopUpdate;
using CalbeLor.LegacyMigrator.Core.Logging;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Theme;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly UiLogSink _logSink;
    /// <summary>
    /// Remembers the last ConnectionsComplete value so that only a false-to-true transition
    /// triggers the automatic move; it starts false.
    /// </summary>
    private bool _wasConnectionsComplete;

    [ObservableProperty]
    private PageViewModel _currentPage;

    [ObservableProperty]
    private string _navigationHint = string.Empty;

    /// <summary>
    /// ToString(3) keeps major.minor.build; "0.0.0" is shown when the assembly has no version.
    /// </summary>
    public string AppVersion { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public ShellViewModel(UiLogSink logSink)
    {
        _logSink = logSink;
        // Every page view model below receives this same instance, so progress recorded by one
        // page is visible to the rest.
        State = new AppState();

        Connections = new ConnectionsViewModel(State);
        Mapping = new MappingViewModel(State);
        Options = new OptionsViewModel(State);
        Run = new RunViewModel(State, this);
        Logs = new LogsViewModel(logSink);
        CommandCenter = new CommandCenterViewModel(State, this);
        Synchronize = new SynchronizeViewModel(State, this, null);
        Schedules = new SchedulesViewModel(State);
        SyncJobs = new SyncJobsViewModel(State);

        ThemeOptions = new ObservableCollection<ThemeOptionItem>
        {
            new(ThemePreference.Light, "☀", "Light", "Bright surfaces"),
            new(ThemePreference.Dark, "🌙", "Dark", "Low-glare night"),
            new(ThemePreference.System, "🖥", "System", "Match Windows"),
            new(ThemePreference.SmartAuto, "✨", "Smart Auto", "Day light · night dark")
        };
        // Runs before the ThemeChanged subscription so the option flags already match the stored
        // preference on first display.
        SyncThemeSelection();
        ThemeManager.ThemeChanged += OnThemeManagerChanged;

        // Pages holds only page view models, while Navigation interleaves section headers with
        // wrappers around those same instances.
        Pages = new ObservableCollection<PageViewModel>
        {
            CommandCenter,
            Connections,
            Mapping,
            Options,
            Run,
            Synchronize,
            Schedules,
            SyncJobs,
            Logs
        };
        Navigation = new ObservableCollection<NavigationItem>
        {
            new NavSectionItem("Overview"),
            new NavPageItem(CommandCenter),
            new NavSectionItem("Migration setup"),
            new NavPageItem(Connections),
            new NavPageItem(Mapping),
            new NavPageItem(Options),
            new NavPageItem(Run),
            new NavSectionItem("Continuous sync"),
            new NavPageItem(Synchronize),
            new NavPageItem(Schedules),
            new NavPageItem(SyncJobs),
            new NavSectionItem("Support"),
            new NavPageItem(Logs)
        };

        // Set through the field rather than through Navigate, so no lock check or activity entry
        // happens; that is why OnNavigatedTo is called by hand two lines down.
        _currentPage = Connections;
        CommandCenter.RefreshNavigationLocks();
        Connections.OnNavigatedTo();

        State.PropertyChanged += OnStatePropertyChanged;
        _logSink.Written += OnLogWritten;
        State.AppendActivity(
            "Platform",
            "Start on Connections: verify source and destination, then the Command Center unlocks operational health.",
            "INF");

        // InstallBlockedReason returns null, which allows install, only while neither a migration
        // run nor a sync is running; CloseForInstall does nothing when no main window exists.
        Updates = UpdateCenter.ForApplication(typeof(App).Assembly, new UpdateHost
        {
            Confirm = ConfirmUpdate,
            CloseForInstall = () => System.Windows.Application.Current?.MainWindow?.Close(),
            InstallBlockedReason = () => Run.IsRunning || Synchronize.IsRunning
                ? "A migration or sync is running. Wait for it to finish or stop it, then install the update."
                : null,
            InstallNote = "The installer stops the scheduled sync service while it replaces the files and starts it again afterwards."
        });
        Updates.UpdateAnnounced += OnUpdateAnnounced;
        // Started after the announcement handler is attached, so the first announcement reaches
        // the activity feed.
        Updates.Start();
    }

    public UpdateCenter Updates { get; }
    public AppState State { get; }
    public ObservableCollection<ThemeOptionItem> ThemeOptions { get; }

    public string ThemeStatusSummary => ThemeManager.StatusSummary;

    public ThemePreference SelectedTheme
    {
        get => ThemeManager.Preference;
        set
        {
            // Equal values return early, so reselecting the current theme does not reapply or
            // persist it.
            if (ThemeManager.Preference == value)
                return;

            ThemeManager.ApplyPreference(value, persist: true);
            SyncThemeSelection();
            OnPropertyChanged(nameof(SelectedTheme));
            OnPropertyChanged(nameof(ThemeStatusSummary));
        }
    }

    [RelayCommand]
    private void SelectTheme(ThemePreference preference) => SelectedTheme = preference;

    public CommandCenterViewModel CommandCenter { get; }
    public SynchronizeViewModel Synchronize { get; }
    public SchedulesViewModel Schedules { get; }
    public SyncJobsViewModel SyncJobs { get; }
    public ConnectionsViewModel Connections { get; }
    public MappingViewModel Mapping { get; }
    public OptionsViewModel Options { get; }
    public RunViewModel Run { get; }
    public LogsViewModel Logs { get; }

    public ObservableCollection<PageViewModel> Pages { get; }
    public ObservableCollection<NavigationItem> Navigation { get; }

    [RelayCommand]
    private void Navigate(PageViewModel page)
    {
        // Locks are looked up by page title. A locked request is redirected to ResolveNextPage's
        // choice, and that target is opened without its own lock check.
        if (!State.IsPageUnlocked(page.Title))
        {
            NavigationHint = $"Wizard mode: complete earlier steps before opening {page.Title}.";
            State.AppendActivity("Wizard", NavigationHint, "WRN");
            var next = ResolveNextPage();
            // When the redirect lands on the Command Center, the hint is also shown there as its
            // status.
            if (next is CommandCenterViewModel)
                CommandCenter.Status = NavigationHint;
            CurrentPage = next;
            if (next is IPageNavigationAware awareNext)
                awareNext.OnNavigatedTo();
            return;
        }

        NavigationHint = string.Empty;
        State.AppendActivity("Navigate", $"Opened {page.Title}", "INF");
        CurrentPage = page;
        if (page is IPageNavigationAware aware)
            aware.OnNavigatedTo();
    }

    /// <summary>
    /// Public entry point for other view models; it applies the same lock check and redirect as the
    /// command.
    /// </summary>
    public void NavigateTo(PageViewModel page) => Navigate(page);

    public void Dispose()
    {
        ThemeManager.ThemeChanged -= OnThemeManagerChanged;
        State.PropertyChanged -= OnStatePropertyChanged;
        _logSink.Written -= OnLogWritten;
        Updates.UpdateAnnounced -= OnUpdateAnnounced;
        Updates.Dispose();
        Run.Dispose();
    }

    /// <summary>
    /// Only an explicit Yes returns true; No or closing the box declines the install.
    /// </summary>
    private static bool ConfirmUpdate(string question) =>
        System.Windows.MessageBox.Show(
            question,
            "Install update",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

    /// <summary>
    /// Update announcements go to the activity feed at INF level.
    /// </summary>
    private void OnUpdateAnnounced(object? sender, UpdateAnnouncedEventArgs e) =>
        State.AppendActivity("Update", e.Message, "INF");

    private void SyncThemeSelection()
    {
        var preference = ThemeManager.Preference;
        foreach (var item in ThemeOptions)
            item.IsSelected = item.Preference == preference;
        OnPropertyChanged(nameof(SelectedTheme));
        OnPropertyChanged(nameof(ThemeStatusSummary));
    }

    private void OnThemeManagerChanged(object? sender, EventArgs e) => SyncThemeSelection();

    /// <summary>
    /// Example: ConnectionsComplete turns true while Mapping is open; the flag is recorded but
    /// nothing moves, and returning to Connections later triggers no move because the transition
    /// has already been consumed.
    /// </summary>
    private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppState.ConnectionsComplete))
            return;

        var nowComplete = State.ConnectionsComplete;
        var justCompleted = nowComplete && !_wasConnectionsComplete;
        _wasConnectionsComplete = nowComplete;

        if (!justCompleted || !ReferenceEquals(CurrentPage, Connections))
            return;

        CommandCenter.Status = "Connections verified. Review readiness here, then continue Mapping → Options → Run.";
        State.AppendActivity("Connections", "Source and destination verified — opened Command Center.", "INF");
        // This goes through Navigate, so the Command Center's lock rule still applies.
        Navigate(CommandCenter);
    }

    /// <summary>
    /// Unknown or unmatched hint strings fall through to the Command Center.
    /// </summary>
    private PageViewModel ResolveNextPage()
    {
        var hint = MigrationLifecycle.NextPageHint(
            State.PipelinePhase,
            State.ConnectionsComplete,
            State.MappingComplete,
            State.OptionsReviewed,
            State.PreflightPassed);

        return hint switch
        {
            "Connections" => Connections,
            "Mapping" => Mapping,
            "Options" => Options,
            "Run" => Run,
            _ => CommandCenter
        };
    }

    private void OnLogWritten(object? sender, LogEntry entry)
    {
        // The sink raises on the logging thread; the activity feed may only change on the UI thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application, as in tests, the dispatcher is null and the entry is handled on the
        // calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Re-enters this method on the UI thread, where CheckAccess passes and the entry is
            // processed.
            dispatcher.BeginInvoke(() => OnLogWritten(sender, entry));
            return;
        }

        // Entries below Warning are dropped; Warning maps to WRN, and Error and above map to ERR.
        if (entry.Level < Core.Abstractions.LogLevel.Warning)
            return;

        var level = entry.Level >= Core.Abstractions.LogLevel.Error ? "ERR" : "WRN";
        State.AppendActivity("Log", entry.Message, level);
    }
}
