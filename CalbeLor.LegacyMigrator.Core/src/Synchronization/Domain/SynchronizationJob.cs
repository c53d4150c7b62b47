using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>One synchronization run; the same object advances through its statuses while it runs.</summary>
public sealed class SynchronizationJob
{
    public Guid JobId { get; set; } = Guid.NewGuid();
    public string TenantId { get; set; } = string.Empty;
    public SyncScope Scope { get; set; } = new();
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedUtc { get; set; }
    public SynchronizationJobStatus Status { get; set; } = SynchronizationJobStatus.Queued;
    public string? ErrorMessage { get; set; }
    public long RecordsDiscovered { get; set; }
    public long RecordsProcessed { get; set; }
    public long RecordsInserted { get; set; }
    public long RecordsUpdated { get; set; }
    public long RecordsSkipped { get; set; }
    public long DuplicatesPrevented { get; set; }
    public long ValidationFailures { get; set; }
}

/// <summary>What happened to one source record during a synchronization job.</summary>
public sealed record SyncRecordAudit(
    Guid JobId,
    MigrationModule Entity,
    string SourceIdentifier,
    SyncRecordOperation Operation,
    string Status,
    string? ErrorMessage,
    DateTimeOffset TimestampUtc);

/// <summary>Per tenant, configuration and module: where the last successful synchronization ended.</summary>
public sealed class SynchronizationCheckpoint
{
    public string TenantId { get; set; } = string.Empty;
    public string ConfigId { get; set; } = "default";
    public MigrationModule EntityType { get; set; }
    public DateTimeOffset? LastSuccessfulUtc { get; set; }
    public DateTimeOffset? WatermarkDate { get; set; }
    public string? LastSourceKey { get; set; }
    public long RecordsRetrieved { get; set; }
    public long RecordsInserted { get; set; }
    public long DuplicatesPrevented { get; set; }
    public long RecordsFailed { get; set; }

    /// <summary>Records a successful run of this module that read the source up to <paramref name="watermark"/>.</summary>
    public SynchronizationCheckpoint Advance(ModuleProgress done, DateTimeOffset watermark)
    {
        (LastSuccessfulUtc, WatermarkDate) = (DateTimeOffset.UtcNow, watermark);
        (RecordsRetrieved, RecordsInserted, DuplicatesPrevented, RecordsFailed) = (done.Processed, done.Succeeded, done.DuplicatesPrevented, done.Failed);
        return this;
    }
}

/// <summary>What a synchronization would do, computed without writing.</summary>
public sealed record SyncPreviewResult(
    long RecordsFound,
    long NewRecords,
    long ExistingRecords,
    long Duplicates,
    long ValidationErrors,
    long PotentialUpdates,
    string SummaryMessage);
