namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Independently migratable domains. Catalogs run before transactional modules,
/// and invoice lines are always inside the invoice package.
/// </summary>
public enum MigrationModule
{
    /// <summary>
    /// Item codes come first as the catalog the invoice modules depend on.
    /// </summary>
    ItemCodes = 0,
    SentInvoices = 1,
    ReceivedInvoices = 2,
    Receipts = 3
}
