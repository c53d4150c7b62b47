namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum SyncRecordOperation
{
    /// <summary>
    /// Only Inserted and Updated mean the record was written.
    /// </summary>
    Inserted, Updated, Skipped, DuplicatePrevented, ValidationFailed, Rejected, Failed
}
