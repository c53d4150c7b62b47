using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

// SKELETON (issue 8)
public sealed class SynchronizationCheckpointStore : ISynchronizationCheckpointStore
{
    public SynchronizationCheckpointStore() { }

    public SynchronizationCheckpointStore(string targetConnectionString) { }

    public Task EnsureCreatedAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<SynchronizationCheckpoint> LoadAsync(string tenantId, string configId, MigrationModule entityType, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveAsync(SynchronizationCheckpoint checkpoint, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<SynchronizationCheckpoint>> ListAsync(string tenantId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
