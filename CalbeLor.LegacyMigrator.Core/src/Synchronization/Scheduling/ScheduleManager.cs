using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Scheduling;

/// <summary>Schedules kept in schedules.json under <see cref="SyncLocalFiles.Root"/>, read by the app and the schedule service.</summary>
public sealed class ScheduleManager : IScheduleManager
{
    private const string FileName = "schedules.json";

    public async Task<IReadOnlyList<SynchronizationSchedule>> ListAsync(CancellationToken cancellationToken = default) =>
        await SyncLocalFiles.ReadAsync<SynchronizationSchedule>(FileName, cancellationToken).ConfigureAwait(false);

    public async Task<SynchronizationSchedule?> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        (await ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(s => s.Id == id);

    public Task SaveAsync(SynchronizationSchedule schedule, CancellationToken cancellationToken = default) =>
        SyncLocalFiles.UpdateAsync<SynchronizationSchedule>(
            FileName, all => SyncLocalFiles.Upsert(all, schedule, s => s.Id == schedule.Id), cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        SyncLocalFiles.UpdateAsync<SynchronizationSchedule>(FileName, all => all.RemoveAll(s => s.Id == id), cancellationToken);

    /// <summary>Enabled schedules whose next run has come (one never computed counts as due), inside their active window.</summary>
    public async Task<IReadOnlyList<SynchronizationSchedule>> GetDueSchedulesAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken = default) =>
        (await ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(s => s.Enabled
                && (s.NextRunUtc ?? DateTimeOffset.MinValue) <= nowUtc
                && (s.ActiveFrom is null || s.ActiveFrom <= nowUtc)
                && (s.ActiveUntil is null || nowUtc <= s.ActiveUntil))
            .ToList();

    /// <summary>
    /// Stamps a finished run. A failed run is retried after the retry policy's delay while attempts remain
    /// (never later than the regular next run); after that, and after any other outcome, the regular
    /// cadence continues. Success resets the failure count.
    /// </summary>
    public static void RecordRun(SynchronizationSchedule schedule, SynchronizationJobStatus status, DateTimeOffset nowUtc)
    {
        schedule.LastRunUtc = nowUtc;
        schedule.LastRunStatus = status.ToString();
        DateTimeOffset next = schedule.Frequency.ComputeNextRun(nowUtc, schedule.ActiveFrom);
        schedule.NextRunUtc = next;
        if (status != SynchronizationJobStatus.Failed)
        {
            schedule.ConsecutiveFailures = 0;
            return;
        }

        SyncRetryPolicy policy = schedule.RetryPolicy;
        if (++schedule.ConsecutiveFailures >= policy.MaxAttempts)
        {
            return;
        }

        TimeSpan delay = policy.UseExponentialBackoff
            ? policy.InitialDelay * Math.Pow(2, Math.Min(schedule.ConsecutiveFailures - 1, 20))
            : policy.InitialDelay;
        DateTimeOffset retry = nowUtc + (delay < policy.MaxDelay ? delay : policy.MaxDelay);
        schedule.NextRunUtc = retry < next ? retry : next;
    }
}
