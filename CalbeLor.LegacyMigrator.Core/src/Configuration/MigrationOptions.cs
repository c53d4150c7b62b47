namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>How the migration behaves when source data doesn't fit the target exactly.</summary>
public sealed class MigrationOptions
{
    /// <summary>Execute and count but never write to the target database.</summary>
    public bool DryRun { get; set; }

    /// <summary>Modules to run.</summary>
    public HashSet<MigrationModule> SelectedModules { get; set; } =
    [
        MigrationModule.ItemCodes,
        MigrationModule.SentInvoices,
        MigrationModule.ReceivedInvoices,
        MigrationModule.Receipts,
    ];

    /// <summary>Source rows read per batch.</summary>
    public int BatchSize { get; set; } = 1000;

    /// <summary>Number of batches that may be in the pipeline at once.</summary>
    public int PipelineDepth { get; set; } = 4;

    /// <summary>How many times a failed operation is retried.</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>Base delay between retries.</summary>
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>TABLOCK during bulk copy: several times faster, but no concurrent writers during the run.</summary>
    public bool UseTableLock { get; set; }

    /// <summary>How to handle an invoice line whose item code matches nothing in the ItemCode master.</summary>
    public MissingItemCodePolicy MissingItemCode { get; set; } = MissingItemCodePolicy.CreatePlaceholder;

    /// <summary>What to do with line-level tax rows that travel with no line at all.</summary>
    public OrphanLineTaxPolicy OrphanLineTax { get; set; } = OrphanLineTaxPolicy.AttachWhenSingleLine;

    /// <summary>Skip source rows already present in the target.</summary>
    public bool SkipAlreadyMigrated { get; set; } = true;

    /// <summary>Resume a run from where the previous one left off.</summary>
    public bool ResumeFromLastPosition { get; set; } = true;

    /// <summary>
    /// Late-arrival lookback window in days: each run re-reads this many trailing days.
    /// </summary>
    public int LateArrivalLookbackDays { get; set; } = 7;

    /// <summary>Whether to create helper indexes on the source database for the run.</summary>
    public bool CreateSourceIndexes { get; set; } = true;

    /// <summary>Maximum number of batch uploads in flight at once.</summary>
    public int UploadConcurrency { get; set; } = 2;

    /// <summary>Time zone used when the source data carries none.</summary>
    public string FallbackTimeZoneId { get; set; } = "Egypt Standard Time";
}
