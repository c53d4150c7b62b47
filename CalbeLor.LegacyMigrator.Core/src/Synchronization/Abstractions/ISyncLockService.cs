namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Prevents overlapping or conflicting synchronization jobs by lock key.</summary>
public interface ISyncLockService
{
    /// <summary>
    /// False means another job already holds the key and this job must not proceed.
    /// </summary>
    Task<bool> TryAcquireAsync(string lockKey, Guid jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The job id ties release to the owner that acquired the lock.
    /// </summary>
    Task ReleaseAsync(string lockKey, Guid jobId, CancellationToken cancellationToken = default);
}
