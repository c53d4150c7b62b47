namespace CalbeLor.LegacyMigrator.Core.Packages;

/// <summary>
/// Capabilities are explicit so a customer can never assume a destructive purge
/// of an ordered VAT API just because an implementation could theoretically exist.
/// The historical migrator still treated these upstreams as eventually-consistent,
/// not a relational database we clean up by truncation.
/// </summary>
public enum RollbackCapability
{
    /// <summary>Rollback may be limited to clean records represented by the migrator ledger.</summary>
    LedgerBounded = 0,

    /// <summary>
    /// No rollback is offered; records already sent stay in the target.
    /// </summary>
    NotAvailable = 1
}
