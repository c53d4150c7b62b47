/*
 * Contract for the synchronization audit store: a setup call, job saves and per-record appends,
 * with read-back of jobs by tenant and of record audits by job id.
 */
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Appends immutable job and per-record audit narratives.</summary>
public interface ISynchronizationAuditService
{
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);
    Task SaveJobAsync(SynchronizationJob job, CancellationToken cancellationToken = default);
    Task AppendRecordAuditAsync(SyncRecordAudit audit, CancellationToken cancellationToken = default);
    /// <summary>
    /// When callers omit it, the limit parameter defaults to 50.
    /// </summary>
    Task<IReadOnlyList<SynchronizationJob>> ListJobsAsync(string tenantId, int limit = 50, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SyncRecordAudit>> ListRecordAuditsAsync(Guid jobId, CancellationToken cancellationToken = default);
}
