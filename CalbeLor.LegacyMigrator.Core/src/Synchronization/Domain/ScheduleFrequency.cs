namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>
/// Run cadence for a schedule; Interval applies to the minute and hour types, while DailyTime and
/// DaysOfWeek apply to the daily and weekly types.
/// </summary>
public sealed class ScheduleFrequency
{
    public ScheduleFrequencyType Type { get; set; }
    public int Interval { get; set; } = 30;
    public TimeOnly? DailyTime { get; set; }
    public HashSet<DayOfWeek> DaysOfWeek { get; set; } = [];

    public string HumanReadable()
    {
        return Type switch
        {
            ScheduleFrequencyType.EveryMinutes => $"every {Interval} minute{(Interval == 1 ? "" : "s")}",
            ScheduleFrequencyType.EveryHours => $"every {Interval} hour{(Interval == 1 ? "" : "s")}",
            ScheduleFrequencyType.Daily => DailyTime is null ? "daily" : $"daily at {DailyTime.Value:HH:mm}",
            ScheduleFrequencyType.Weekly => DaysOfWeek.Count == 7
                ? $"every day at {DailyTime?.ToString("HH:mm") ?? "00:00"}"
                : $"on {FormatDaysOfWeek(DaysOfWeek)} at {DailyTime?.ToString("HH:mm") ?? "00:00"}",
            ScheduleFrequencyType.CustomInterval => $"every {Interval} minutes (custom)",
            _ => "on schedule"
        };
    }

    /// <summary>The next run after <paramref name="fromUtc"/>; before the active window begins, its first slot
    /// inside the window (<paramref name="activeFrom"/>), as <see cref="ComputeUpcomingRuns"/> gives.</summary>
    public DateTimeOffset ComputeNextRun(DateTimeOffset fromUtc, DateTimeOffset? activeFrom = null) =>
        activeFrom is { } start && ComputeNextRun(fromUtc) < start ? ComputeNextRun(start) : Type switch
        {
            ScheduleFrequencyType.EveryMinutes => fromUtc.AddMinutes(Math.Max(1, Interval)),
            ScheduleFrequencyType.EveryHours => fromUtc.AddHours(Math.Max(1, Interval)),
            // DailyTime / DaysOfWeek are authored in the operator's local time;
            // cadence math is done in the local offset.
            ScheduleFrequencyType.Daily => ComputeNextDaily(fromUtc),
            ScheduleFrequencyType.Weekly => ComputeNextWeekly(fromUtc),
            ScheduleFrequencyType.CustomInterval => fromUtc.AddMinutes(Math.Max(1, Interval)),
            _ => fromUtc.AddMinutes(30),
        };

    /// <summary>
    /// Returns today's run time in local time if it is still ahead, otherwise the same time
    /// tomorrow; for example, at 03:00 with no DailyTime the result is 02:00 the next day.
    /// </summary>
    private DateTimeOffset ComputeNextDaily(DateTimeOffset fromInstant)
    {
        var localNow = ToLocalScheduleInstant(fromInstant);
        var runTime = DailyTime ?? new TimeOnly(2, 0);
        var todayAtTime = new DateTime(localNow.Year, localNow.Month, localNow.Day, 0, 0, 0, DateTimeKind.Unspecified);
        var candidate = AtLocalOffset(todayAtTime.Add(runTime.ToTimeSpan()));
        return candidate > localNow ? candidate : AtLocalOffset(todayAtTime.AddDays(1).Add(runTime.ToTimeSpan()));
    }

    private DateTimeOffset ComputeNextWeekly(DateTimeOffset fromInstant)
    {
        var localNow = ToLocalScheduleInstant(fromInstant);
        var runTime = DailyTime ?? new TimeOnly(2, 0);
        // Empty days set defaults to Monday — keeps the schedule firing weekly when the operator
        // unchecks all days or hand-edits the JSON.
        var allowed = DaysOfWeek.Count > 0 ? DaysOfWeek : [DayOfWeek.Monday];

        var todayAtTime = new DateTime(localNow.Year, localNow.Month, localNow.Day, 0, 0, 0, DateTimeKind.Unspecified);
        // Eight iterations cover today plus the same weekday next week, for the case where today's
        // slot has already passed.
        for (var offset = 0; offset < 8; offset++)
        {
            var candidateDate = todayAtTime.AddDays(offset);
            if (!allowed.Contains(candidateDate.DayOfWeek))
            {
                continue;
            }

            var candidate = AtLocalOffset(candidateDate.Add(runTime.ToTimeSpan()));
            if (candidate > localNow)
            {
                return candidate;
            }
        }

        // Reached only if no allowed day matched within the loop; falls back to one week after
        // now.
        return localNow.AddDays(7);
    }

    /// <summary>
    /// Pins a local wall-clock time to the offset in force on that date, so a slot across a DST
    /// change keeps its time of day.
    /// </summary>
    private static DateTimeOffset AtLocalOffset(DateTime local) => new(local, TimeZoneInfo.Local.GetUtcOffset(local));

    /// <summary>
    /// Converts to the machine's local offset at that instant, so results depend on the host time
    /// zone.
    /// </summary>
    private static DateTimeOffset ToLocalScheduleInstant(DateTimeOffset instant)
    {
        var local = TimeZoneInfo.Local.GetUtcOffset(instant);
        return instant.ToOffset(local);
    }

    /// <summary>Returns up to <paramref name="count"/> future fire instants starting
    /// from <paramref name="fromUtc"/>, walking forward through this frequency.
    /// Stops once the enabled window
    /// (<paramref name="activeFrom"/> .. <paramref name="activeUntil"/>) is exhausted.</summary>
    public IReadOnlyList<DateTimeOffset> ComputeUpcomingRuns(
        DateTimeOffset fromUtc,
        int count = 5,
        DateTimeOffset? activeFrom = null,
        DateTimeOffset? activeUntil = null)
    {
        // Math.Max keeps the capacity valid when count is zero or negative; the loop then adds
        // nothing.
        var upcoming = new List<DateTimeOffset>(Math.Max(1, count));
        var cursor = fromUtc;
        // Defensive ceiling: cap iteration count to avoid runaway computation.
        var safety = 0;
        while (upcoming.Count < count && safety++ < 512)
        {
            var next = ComputeNextRun(cursor);
            // Stops if the frequency fails to advance, preventing an endless loop.
            if (next <= cursor)
            {
                break;
            }

            if (activeFrom is not null && next < activeFrom.Value)
            {
                // Jumps ahead to the window start instead of stepping through every run before it.
                cursor = activeFrom.Value;
                continue;
            }

            if (activeUntil is not null && next > activeUntil.Value)
            {
                break;
            }

            upcoming.Add(next);
            cursor = next;
        }

        return upcoming;
    }

    private static string FormatDaysOfWeek(HashSet<DayOfWeek> days)
    {
        string Short(DayOfWeek day) => day switch
        {
            DayOfWeek.Monday => "Mon",
            DayOfWeek.Tuesday => "Tue",
            DayOfWeek.Wednesday => "Wed",
            DayOfWeek.Thursday => "Thu",
            DayOfWeek.Friday => "Fri",
            DayOfWeek.Saturday => "Sat",
            DayOfWeek.Sunday => "Sun",
            _ => day.ToString()
        };

        if (days.Count == 0)
        {
            return "selected days";
        }

        // Lists days in fixed Monday-first order, whatever the set's own ordering.
        return string.Join(", ", new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
        }.Where(days.Contains).Select(Short));
    }
}
