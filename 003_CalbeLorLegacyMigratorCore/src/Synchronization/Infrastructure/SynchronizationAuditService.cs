using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

// SKELETON (issue 8)
public sealed class SynchronizationAuditService(string? targetConnectionString) : ISynchronizationAuditService
{
    public Task EnsureCreatedAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveJobAsync(SynchronizationJob job, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task AppendRecordAuditAsync(SyncRecordAudit audit, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<SynchronizationJob>> ListJobsAsync(string tenantId, int limit = 50, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<SyncRecordAudit>> ListRecordAuditsAsync(Guid jobId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}

// SKELETON (issue 8)
public static class SyncJobMaintenance
{
    public static bool TryReconcileStale(SynchronizationJob job) => throw new NotImplementedException();
}
