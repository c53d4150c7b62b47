using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>
/// Host-side target executor: processes one batch of extracted documents for a
/// module and returns a <see cref="HostBatchResult"/>.
/// </summary>
public interface IMigrationBatchExecutor
{
    /// <summary>
    /// Batches are dispatched by matching this value, so each module expects one executor.
    /// </summary>
    MigrationModule Module { get; }

    /// <summary>
    /// Documents arrive as plain objects; the executor must know the concrete shape for its module.
    /// </summary>
    Task<HostBatchResult> ProcessDocumentsAsync(
        MigrationRunContext context,
        IReadOnlyList<object> documents,
        CancellationToken cancellationToken);
}
