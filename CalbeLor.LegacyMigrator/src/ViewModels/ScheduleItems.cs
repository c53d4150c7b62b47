/*
 * Display-side wrapper items for the schedule screens. Each type turns its constructor arguments
 * into ready-to-bind properties once, when it is built, so later changes to the underlying values
 * do not show until the item is rebuilt. The schedule list row reads a SynchronizationSchedule and
 * maps enum values, optional timestamps and date strategies to short labels, with fallbacks when
 * values are missing. The week-day item is the only observable type here, and it reports selection
 * toggles to one externally supplied callback.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed class SchedulePresetItem
{
    public SchedulePresetItem(string id, string name, string description)
    {
        Id = id;
        Name = name;
        Description = description;
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
}

public sealed class ScheduleUpcomingRunItem
{
    public ScheduleUpcomingRunItem(int index, DateTimeOffset runUtc)
    {
        // The index is used as given, so passing 1 yields "Run 1"; nothing here offsets or
        // validates it.
        Label = $"Run {index}";
        // The instant is converted to the machine's local time zone before formatting, and day and
        // month names follow the current culture.
        When = runUtc.ToLocalTime().ToString("ddd, MMM d · HH:mm");
        // Computed once at construction, so the relative text goes stale while the item stays on
        // screen.
        Relative = RelativeTimeFormatter.FormatUntil(runUtc);
    }

    public string Label { get; }
    public string When { get; }
    public string Relative { get; }
}

public sealed class ScheduleKpiCard
{
    public ScheduleKpiCard(string label, string value, string? hint = null, string accentKey = "AccentBrush")
    {
        Label = label;
        Value = value;
        // A null hint becomes an empty string, so bindings never receive null.
        Hint = hint ?? string.Empty;
        AccentKey = accentKey;
    }

    public string Label { get; }
    public string Value { get; }
    public string Hint { get; }
    public string AccentKey { get; }
}

public sealed class ScheduleOptionItem<T>
{
    public ScheduleOptionItem(T value, string label)
    {
        Value = value;
        Label = label;
    }

    public T Value { get; }
    public string Label { get; }

    /// <summary>
    /// Returning Label lets controls that render items without a template, such as a plain combo
    /// box, show readable text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class ScheduleWeekDayItem : ObservableObject
{
    /// <summary>
    /// A single callback slot rather than an event, so at most one listener is notified.
    /// </summary>
    private Action? _selectionChanged;

    public ScheduleWeekDayItem(DayOfWeek day, string label, bool isSelected = false)
    {
        Day = day;
        Label = label;
        // Assigning the backing field directly raises no PropertyChanged, so the initial value
        // never triggers the selection callback.
        _isSelected = isSelected;
        // The generated IsSelected setter raises PropertyChanged only when the value actually
        // changes, so the callback runs once per real toggle and not for redundant assignments.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsSelected))
                _selectionChanged?.Invoke();
        };
    }

    public DayOfWeek Day { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Each call replaces the previous handler, and an earlier handler stops being notified.
    /// </summary>
    public void SetSelectionChangedHandler(Action handler) => _selectionChanged = handler;
}

public sealed class ScheduleListItem
{
    public ScheduleListItem(SynchronizationSchedule schedule)
    {
        // Every label below is a snapshot taken here; rebuild the item after the schedule changes.
        Schedule = schedule;
        Name = schedule.Name;
        Summary = schedule.HumanReadableSummary();
        Frequency = schedule.Frequency.HumanReadable();
        Entities = FormatEntities(schedule.EntityTypes);
        // Any source other than ThirdPartyApi shows "MSSQL", and any destination other than
        // RestApi shows "Database", including values added to those enums later.
        Source = schedule.Source == SyncSourceKind.ThirdPartyApi ? "Third-Party API" : "MSSQL";
        Destination = schedule.Destination == SyncDestinationKind.RestApi ? "REST API" : "Database";
        Scope = FormatScope(schedule);
        Enabled = schedule.Enabled;
        StatusLabel = schedule.Enabled ? "Enabled" : "Paused";
        // A schedule with no next run shows a dash, and one that has never run shows "Never".
        NextRun = schedule.NextRunUtc is { } n ? RelativeTimeFormatter.FormatUntil(n) : "—";
        LastRun = schedule.LastRunUtc is { } l ? RelativeTimeFormatter.FormatAgo(l) : "Never";
        LastStatus = schedule.LastRunStatus ?? "—";
        ActiveWindow = FormatActiveWindow(schedule);
    }

    public SynchronizationSchedule Schedule { get; }
    public string Name { get; }
    public string Summary { get; }
    public string Frequency { get; }
    public string Entities { get; }
    public string Source { get; }
    public string Destination { get; }
    public string Scope { get; }
    public bool Enabled { get; }
    public string StatusLabel { get; }
    public string NextRun { get; }
    public string LastRun { get; }
    public string LastStatus { get; }
    public string ActiveWindow { get; }

    /// <summary>
    /// Modules without a short label fall back to their enum name, and an empty sequence yields an
    /// empty string.
    /// </summary>
    private static string FormatEntities(IEnumerable<MigrationModule> modules) =>
        string.Join(", ", modules.Select(m => m switch
        {
            MigrationModule.ItemCodes => "Items",
            MigrationModule.SentInvoices => "Sent",
            MigrationModule.ReceivedInvoices => "Received",
            MigrationModule.Receipts => "Receipts",
            _ => m.ToString()
        }));

    /// <summary>
    /// For Duration, a value named like LastNDays reads as "Last NDays" after the first "Last" gets
    /// a trailing space.
    /// </summary>
    private static string FormatScope(SynchronizationSchedule schedule) => schedule.DateStrategy switch
    {
        DateStrategy.SinceLastSuccessful => "Incremental",
        DateStrategy.DateRange => "Date range",
        DateStrategy.Duration => schedule.ScopeDuration.ToString().Replace("Last", "Last ", StringComparison.Ordinal),
        DateStrategy.SpecificDay => schedule.ScopeDateFrom is { } d ? $"Day {d.ToLocalTime():d}" : "Specific day",
        DateStrategy.CurrentDay => "Current day",
        DateStrategy.PreviousDay => "Previous day",
        DateStrategy.All => "All records",
        _ => schedule.DateStrategy.ToString()
    };

    /// <summary>
    /// "Always" appears only when both bounds are null; with only ActiveUntil set the result is a
    /// dash, an arrow, then the local short date of ActiveUntil.
    /// </summary>
    private static string FormatActiveWindow(SynchronizationSchedule schedule)
    {
        if (schedule.ActiveFrom is null && schedule.ActiveUntil is null)
            return "Always";
        var from = schedule.ActiveFrom?.ToLocalTime().ToString("d") ?? "—";
        var until = schedule.ActiveUntil?.ToLocalTime().ToString("d") ?? "—";
        return $"{from} → {until}";
    }
}
