using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>
/// Host-facing per-module data source, handed to every
/// <see cref="IModuleMigrator"/> of its module.
/// </summary>
public interface IMigrationDataProvider
{
    /// <summary>
    /// Providers are matched to migrators by this value, so each module expects one provider.
    /// </summary>
    MigrationModule Module { get; }

    /// <summary>Counts the module's source documents for the run.</summary>
    Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken);

    /// <summary>Yields the module's extracted documents for the run.</summary>
    IAsyncEnumerable<object> ExtractDocumentsAsync(MigrationRunContext context, CancellationToken cancellationToken);
}
