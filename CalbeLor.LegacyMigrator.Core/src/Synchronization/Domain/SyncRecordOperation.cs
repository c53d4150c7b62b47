/*
 * Per-record outcomes of a sync, from Inserted or Updated through several failures.
 */
namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum SyncRecordOperation
{
    Inserted, Updated, Skipped, DuplicatePrevented, ValidationFailed, Rejected, Failed
}
