/*
 * Describes a recurring synchronization: what to move, from which source to which destination,
 * over which date window and how often. ToScope turns these settings into a SyncScope, and that
 * scope's ResolveDateWindow gives the date bounds. HumanReadableSummary builds a one-line
 * description and takes the cadence text from ScheduleFrequency.HumanReadable. Retry policy,
 * active window and run bookkeeping are only stored here.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public sealed class SynchronizationSchedule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string ProfileName { get; set; } = "Default";
    public string ConfigId { get; set; } = "default";
    public SyncSourceKind Source { get; set; }
    public SyncDestinationKind Destination { get; set; }
    public HashSet<MigrationModule> EntityTypes { get; set; } = [MigrationModule.SentInvoices, MigrationModule.Receipts];
    public DateStrategy DateStrategy { get; set; } = DateStrategy.SinceLastSuccessful;
    public DateTimeOffset? ScopeDateFrom { get; set; }
    public DateTimeOffset? ScopeDateTo { get; set; }
    public SyncDuration ScopeDuration { get; set; } = SyncDuration.Last24Hours;
    public UpsertMode UpsertMode { get; set; }
    public int BatchSize { get; set; } = 500;
    public ScheduleFrequency Frequency { get; set; } = new();
    public SyncRetryPolicy RetryPolicy { get; set; } = new();
    public DateTimeOffset? ActiveFrom { get; set; }
    public DateTimeOffset? ActiveUntil { get; set; }
    public DateTimeOffset? LastRunUtc { get; set; }
    public DateTimeOffset? NextRunUtc { get; set; }
    public string? LastRunStatus { get; set; }
    public int ConsecutiveFailures { get; set; }

    /// <summary>
    /// Copies the module set into a new HashSet, so later edits to the schedule leave the scope
    /// unchanged. CustomDuration, Parallelism, ValidateOnly and PreviewOnly keep SyncScope
    /// defaults, so a Custom ScopeDuration resolves to 24 hours.
    /// </summary>
    public SyncScope ToScope() => new()
    {
        ConfigId = ConfigId,
        SourceKind = Source,
        Destination = Destination,
        DateStrategy = DateStrategy,
        DateFrom = ScopeDateFrom,
        DateTo = ScopeDateTo,
        Duration = ScopeDuration,
        EntityTypes = [.. EntityTypes],
        BatchSize = BatchSize,
        UpsertMode = UpsertMode
    };

    /// <summary>
    /// SentInvoices and Receipts, ThirdPartyApi to RestApi, EveryHours with Interval 1 and
    /// SinceLastSuccessful give "SentInvoices, Receipts: third-party API → REST API every 1 hour
    /// (from the last successful checkpoint)."; modules follow the set's enumeration order.
    /// </summary>
    public string HumanReadableSummary()
    {
        var types = string.Join(", ", EntityTypes);
        var frequency = Frequency.HumanReadable();
        // Duration text only rewrites the Last prefix, so Last7Days reads "last 7Days".
        var range = DateStrategy switch
        {
            DateStrategy.SinceLastSuccessful => "from the last successful checkpoint",
            DateStrategy.DateRange when ScopeDateFrom is not null || ScopeDateTo is not null =>
                $"for {ScopeDateFrom?.ToLocalTime():d} → {ScopeDateTo?.ToLocalTime():d}",
            DateStrategy.DateRange => "for a configured date range",
            DateStrategy.Duration => $"for the {ScopeDuration.ToString().Replace("Last", "last ", StringComparison.Ordinal)} window",
            DateStrategy.SpecificDay => ScopeDateFrom is not null
                ? $"for {ScopeDateFrom.Value.ToLocalTime():d} only"
                : "for a specific day",
            DateStrategy.CurrentDay => "for the current day at run time",
            DateStrategy.PreviousDay => "for the previous day at run time",
            DateStrategy.All => "for all eligible records",
            _ => DateStrategy.ToString()
        };

        // Any source other than ThirdPartyApi is labelled MSSQL, and any destination other than
        // RestApi is labelled database.
        var source = Source == SyncSourceKind.ThirdPartyApi ? "third-party API" : "MSSQL";
        var destination = Destination == SyncDestinationKind.RestApi ? "REST API" : "database";
        return $"{types}: {source} → {destination} {frequency} ({range}).";
    }
}
