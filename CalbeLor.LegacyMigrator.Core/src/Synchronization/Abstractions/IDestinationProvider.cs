/*
 * Contract for a destination writer identified by its SyncDestinationKind: a connection test
 * driven by a profile, then a job run within a scope.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Writes validated records to one destination kind.</summary>
public interface IDestinationProvider
{
    SyncDestinationKind Kind { get; }

    Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both onProgress and the token have defaults, so callers may pass only profile, scope and
    /// job.
    /// </summary>
    Task<SynchronizationJobResult> ExecuteAsync(
        MigrationProfile profile,
        SyncScope scope,
        SynchronizationJob job,
        Action<SynchronizationJob>? onProgress = null,
        CancellationToken cancellationToken = default);
}
