/*
 * Describes what a synchronization covers: which modules, how records are upserted, batch size and
 * how the date window is chosen. ResolveDateWindow turns the DateStrategy into from/to bounds. It
 * reads the clock at call time, so two calls can give different results. DayWindow and
 * ResolveDurationSpan are its helpers.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public sealed class SyncScope
{
    public DateStrategy DateStrategy { get; set; } = DateStrategy.SinceLastSuccessful;
    public DateTimeOffset? DateFrom { get; set; }
    public DateTimeOffset? DateTo { get; set; }
    public SyncDuration Duration { get; set; } = SyncDuration.Last24Hours;
    public TimeSpan? CustomDuration { get; set; }
    public HashSet<MigrationModule> EntityTypes { get; set; } = [MigrationModule.ItemCodes, MigrationModule.SentInvoices, MigrationModule.ReceivedInvoices, MigrationModule.Receipts];
    public UpsertMode UpsertMode { get; set; }
    public int BatchSize { get; set; } = 500;
    public int Parallelism { get; set; } = 4;
    public bool ValidateOnly { get; set; }
    public bool PreviewOnly { get; set; }
    public string ConfigId { get; set; } = "default";
    public SyncDestinationKind Destination { get; set; }
    public SyncSourceKind SourceKind { get; set; }

    /// <summary>
    /// Only SinceLastSuccessful uses checkpointDate, and without one it returns (null, null), the
    /// same as All. DateRange with no DateTo ends at the current UTC time.
    /// </summary>
    public (DateTimeOffset? From, DateTimeOffset? To) ResolveDateWindow(DateTimeOffset? checkpointDate = null)
    {
        // Read once so that Duration's from and to come from the same instant, while the day
        // strategies use local DateTimeOffset.Now.
        var now = DateTimeOffset.UtcNow;
        return DateStrategy switch
        {
            DateStrategy.All => (null, null),
            DateStrategy.DateRange => (DateFrom, DateTo ?? now),
            DateStrategy.Duration => (now - ResolveDurationSpan(), now),
            DateStrategy.SinceLastSuccessful => checkpointDate is null ? (null, null) : (checkpointDate, now),
            DateStrategy.SpecificDay => DayWindow(DateFrom ?? DateTimeOffset.Now),
            DateStrategy.CurrentDay => DayWindow(DateTimeOffset.Now),
            DateStrategy.PreviousDay => DayWindow(DateTimeOffset.Now.AddDays(-1)),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Covers the whole calendar day in the instant's own offset: 15:40 at +02:00 gives 00:00 to
    /// 23:59:59.9999999, both at +02:00.
    /// </summary>
    private static (DateTimeOffset? From, DateTimeOffset? To) DayWindow(DateTimeOffset instant)
    {
        var day = new DateTimeOffset(instant.Year, instant.Month, instant.Day, 0, 0, 0, instant.Offset);
        return (day, day.AddDays(1).AddTicks(-1));
    }

    /// <summary>
    /// Custom without a CustomDuration, and any unlisted value, fall back to 24 hours.
    /// </summary>
    private TimeSpan ResolveDurationSpan() => Duration switch
    {
        SyncDuration.Last1Hour => TimeSpan.FromHours(1),
        SyncDuration.Last6Hours => TimeSpan.FromHours(6),
        SyncDuration.Last12Hours => TimeSpan.FromHours(12),
        SyncDuration.Last24Hours => TimeSpan.FromHours(24),
        SyncDuration.Last7Days => TimeSpan.FromDays(7),
        SyncDuration.Last30Days => TimeSpan.FromDays(30),
        SyncDuration.Custom => CustomDuration ?? TimeSpan.FromHours(24),
        _ => TimeSpan.FromHours(24)
    };
}
