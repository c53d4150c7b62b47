using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Monitoring;

// SKELETON (issue 8)
public sealed class SyncHealthService : ISyncHealthService
{
    public Task<SyncHealthReport> EvaluateAsync(string tenantId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
