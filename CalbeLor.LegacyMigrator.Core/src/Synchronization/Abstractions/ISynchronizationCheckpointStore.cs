/*
 * Contract for watermark checkpoints keyed by tenant, config id and module, with a setup call,
 * load and save of one checkpoint, and a listing per tenant.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Loads and persists watermark checkpoints for Since-Last-Successful retrieval.</summary>
public interface ISynchronizationCheckpointStore
{
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// LoadAsync is declared to return a non-nullable checkpoint, unlike IScheduleManager.GetAsync,
    /// whose result may be null.
    /// </summary>
    Task<SynchronizationCheckpoint> LoadAsync(string tenantId, string configId, MigrationModule entityType, CancellationToken cancellationToken = default);
    Task SaveAsync(SynchronizationCheckpoint checkpoint, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SynchronizationCheckpoint>> ListAsync(string tenantId, CancellationToken cancellationToken = default);
}
