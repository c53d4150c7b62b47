using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Adapters;

/// <summary>
/// Document-module read seam.
/// </summary>
public interface IModuleDocumentSource
{
    /// <summary>
    /// Returns a long, so totals beyond int range must be narrowed with care by callers.
    /// </summary>
    Task<long> CountAsync(
        MigrationModule module, MigrationRunContext context, CancellationToken cancellationToken);

    /// <summary>
    /// Yields document DTOs as <c>object</c>.
    /// </summary>
    IAsyncEnumerable<object> ExtractAsync(
        MigrationModule module,
        MigrationRunContext context,
        CancellationToken cancellationToken);
}
