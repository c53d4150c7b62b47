using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Pipeline;

/// <summary>
/// Stable, organization-agnostic provider identity and module graph for a source family.
/// It deliberately exposes the interface currently consumed by the host so
/// existing behavior remains unchanged.
/// </summary>
public interface IMigrationSourceProfile
{
    /// <summary>
    /// Stable identifier used to pick the profile; display text may change without affecting it.
    /// </summary>
    string ProfileId { get; }
    string DisplayName { get; }
    /// <summary>
    /// Produces the migrator for one module of this source family.
    /// </summary>
    IModuleMigrator CreateMigrator(MigrationModule module);
    /// <summary>
    /// Dependency graph used to order modules; cycles would prevent any ordering.
    /// </summary>
    IReadOnlyList<MigrationModule> DependsOn(MigrationModule module);
}
