/*
 * Gives the migration engine one source profile through a single shared instance. The profile maps
 * each module to a fresh migrator and takes module dependencies unchanged from the default graph.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Migrators;
using CalbeLor.LegacyMigrator.Core.Pipeline;

namespace CalbeLor.LegacyMigrator.Core.Profiles;

/// <summary>The legacy e-invoicing database (SysDoc, SysDocPur, SysRcp, ItmTbl) migrated into a CalbeLor tenant.</summary>
public sealed class ValviViaToCalbelorProfile : IMigrationSourceProfile
{
    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private ValviViaToCalbelorProfile()
    {
    }

    public static ValviViaToCalbelorProfile Instance { get; } = new();

    public string ProfileId => "ege-invoicing-to-calbelor";

    public string DisplayName => "Legacy e-invoicing to CalbeLor";

    /// <summary>
    /// Each call returns a new migrator. A module outside the four listed throws
    /// ArgumentOutOfRangeException with the module as its value.
    /// </summary>
    public IModuleMigrator CreateMigrator(MigrationModule module) => module switch
    {
        MigrationModule.ItemCodes => new ItemCodeMigrator(),
        MigrationModule.SentInvoices => new SentInvoiceMigrator(),
        MigrationModule.ReceivedInvoices => new ReceivedInvoiceMigrator(),
        MigrationModule.Receipts => new ReceiptMigrator(),
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    /// <summary>
    /// Uses the default dependency order as is, so this profile adds no ordering rules of its own.
    /// </summary>
    public IReadOnlyList<MigrationModule> DependsOn(MigrationModule module) => ModuleDependencyGraph.DefaultDependsOn(module);
}
