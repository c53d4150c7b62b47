/*
 * Supplies module documents by delegating to MigrationModuleFactory. Counting asks the module's
 * migrator for its source count, while extraction streams the module's records as untyped objects.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Host;

namespace CalbeLor.LegacyMigrator.Core.Adapters;

public sealed class LegacySqlDocumentSource : IModuleDocumentSource
{
    /// <summary>
    /// CreateMigrator is called again on each count, and this class keeps no migrator between
    /// calls.
    /// </summary>
    public Task<long> CountAsync(
        MigrationModule module,
        MigrationRunContext context,
        CancellationToken cancellationToken) =>
        MigrationModuleFactory.CreateMigrator(module)
            .CountSourceAsync(context, cancellationToken);

    public IAsyncEnumerable<object> ExtractAsync(
        MigrationModule module,
        MigrationRunContext context,
        CancellationToken cancellationToken) =>
        MigrationModuleFactory.ExtractAsObjectsAsync(module, context, cancellationToken);
}
