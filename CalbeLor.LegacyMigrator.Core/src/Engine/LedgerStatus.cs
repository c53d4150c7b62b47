namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>Outcome recorded in the migration ledger for one source document.</summary>
public enum LedgerStatus
{
    /// <summary>
    /// Zero is the default, so an uninitialized ledger entry reads as migrated.
    /// </summary>
    Migrated = 0,
    Skipped = 1,
    Failed = 2
}
