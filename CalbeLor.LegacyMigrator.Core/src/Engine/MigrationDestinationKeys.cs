using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Where each module's natural key lives in the target: the column its filtered unique index covers, and the
/// header table whose rows (and deterministic <c>Id</c>s) show that a document is already there.
/// </summary>
public static class MigrationDestinationKeys
{
    public sealed record Lookup(string Schema, string Table, string KeyColumn);

    /// <summary>Target key columns sit under case-insensitive collations, so keys compare ignoring case.</summary>
    public static StringComparer ComparerFor(MigrationModule module) => StringComparer.OrdinalIgnoreCase;

    public static Lookup? ForModule(MigrationModule module) => module switch
    {
        MigrationModule.ItemCodes => new("SKitsConfigs", "EGCodes", "ItemCode"),
        MigrationModule.SentInvoices => new("EInvoices", "Invoices", "Uuid"),
        MigrationModule.ReceivedInvoices => new("EReceivedInvoices", "ReceivedInvoices", "Uuid"),
        MigrationModule.Receipts => new("EReceipts", "Receipts", "ReceiptNumber"),
        _ => null,
    };

    public static string NormalizeSourceKey(MigrationModule module, string key) => key?.Trim() ?? string.Empty;

    public static (string Schema, string Table)? HeaderTableFor(MigrationModule module) =>
        ForModule(module) is { } lookup ? (lookup.Schema, lookup.Table) : null;
}
