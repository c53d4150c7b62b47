/*
 * Maps migration module values to display titles for the UI, falling back to the enum's own text.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

/// <summary>Display name helpers for migration modules.</summary>
public static class MigrationModuleLabels
{
    /// <summary>
    /// Any value without its own arm here yields its ToString text, usually the member name.
    /// </summary>
    public static string Title(MigrationModule module) => module switch
    {
        MigrationModule.ItemCodes => "Item codes",
        MigrationModule.SentInvoices => "Sent invoices",
        MigrationModule.ReceivedInvoices => "Received invoices",
        MigrationModule.Receipts => "Receipts",
        _ => module.ToString()
    };
}
