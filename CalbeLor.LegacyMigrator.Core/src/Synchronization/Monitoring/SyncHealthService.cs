using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Synchronization.Scheduling;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Monitoring;

/// <summary>
/// Health from the local checkpoints, job history and schedules: Critical after three failed jobs in a row
/// or two days without a success, Warning after any failed job since the last success, no success yet, or a
/// day without one; otherwise Healthy.
/// </summary>
public sealed class SyncHealthService : ISyncHealthService
{
    public async Task<SyncHealthReport> EvaluateAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        var checkpoints = await new SynchronizationCheckpointStore().ListAsync(tenantId, cancellationToken).ConfigureAwait(false);
        var jobs = await new SynchronizationAuditService(null).ListJobsAsync(tenantId, 50, cancellationToken).ConfigureAwait(false);
        var schedules = (await new ScheduleManager().ListAsync(cancellationToken).ConfigureAwait(false)).Where(s => s.Enabled).ToList();

        // A validate-only job writes nothing, so it is no synchronization.
        bool Synchronized(SynchronizationJob j) => j.Status is SynchronizationJobStatus.Completed or SynchronizationJobStatus.PartiallyCompleted
            && !j.Scope.ValidateOnly && j.Scope.UpsertMode != UpsertMode.ValidateOnly;
        DateTimeOffset? lastSuccess = checkpoints.Select(c => c.LastSuccessfulUtc)
            .Concat(jobs.Where(Synchronized).Select(j => j.CompletedUtc))
            .Max();
        // Jobs are newest first: the failures counted are those since the last good job.
        int pendingErrors = jobs.TakeWhile(j => !Synchronized(j))
            .Count(j => j.Status == SynchronizationJobStatus.Failed);
        DateTimeOffset? nextRun = schedules.Min(s => s.NextRunUtc);
        int retryQueue = schedules.Count(s => s.ConsecutiveFailures > 0);
        TimeSpan? age = DateTimeOffset.UtcNow - lastSuccess;

        (SyncHealthLevel level, string message) = (pendingErrors, age) switch
        {
            ( >= 3, _) => (SyncHealthLevel.Critical, $"The last {pendingErrors} synchronization jobs failed."),
            (_, { } a) when a > TimeSpan.FromHours(48) => (SyncHealthLevel.Critical, $"No successful synchronization for {a.TotalDays:N0} days."),
            ( > 0, _) => (SyncHealthLevel.Warning, $"{pendingErrors} synchronization job(s) failed since the last success."),
            (_, null) => (SyncHealthLevel.Warning, "No synchronization has succeeded yet."),
            (_, { } a) when a > TimeSpan.FromHours(24) => (SyncHealthLevel.Warning, $"Last successful synchronization was {a.TotalHours:N0} hours ago."),
            _ => (SyncHealthLevel.Healthy, "Synchronization is healthy."),
        };
        return new SyncHealthReport(level, message, lastSuccess, nextRun, pendingErrors, retryQueue);
    }
}
