/*
 * Wraps one migration module for display: fixed labels chosen from the module value, plus an
 * observable progress snapshot that starts Pending and is replaced whole through Update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed partial class ModuleCard : ObservableObject
{
    public ModuleCard(MigrationModule module)
    {
        Module = module;
        // The discard arm catches every value other than the first three, so any further module
        // value is labelled Receipts.
        Title = module switch
        {
            MigrationModule.ItemCodes => "Item codes",
            MigrationModule.SentInvoices => "Sent invoices",
            MigrationModule.ReceivedInvoices => "Received invoices",
            _ => "Receipts",
        };
        SourceTables = module switch
        {
            MigrationModule.ItemCodes => "ItmTbl, SystemItems",
            MigrationModule.SentInvoices => "SysDoc and children",
            MigrationModule.ReceivedInvoices => "SysDocPur and children",
            _ => "SysRcp and children",
        };
        _progress = new ModuleProgress { Module = module, State = ModuleState.Pending };
    }

    public MigrationModule Module { get; }

    public string Title { get; }

    public string SourceTables { get; }

    [ObservableProperty]
    private ModuleProgress _progress;

    public string Throughput =>
        Progress.DocumentsPerSecond > 0d ? $"{Progress.DocumentsPerSecond:N0}/s" : "—";

    public void Update(ModuleProgress progress)
    {
        Progress = progress;
        // Throughput is computed from Progress and has no change notice of its own, so it is
        // raised here after the new snapshot is set.
        OnPropertyChanged(nameof(Throughput));
    }
}
