/*
 * Runs the synchronization core against a fresh temporary root assigned to the static
 * SyncLocalFiles.Root, so the schedules, checkpoints and audit jobs each test saves start empty.
 * The tests cover schedule storage and due selection, how RecordRun sets the next run by cadence
 * or retry, and engine runs through a stub destination whose delegate the test controls. They also
 * cover reconciling stale jobs, health levels computed from checkpoints and audited jobs, and the
 * rule that validate-only runs do not count as success.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Synchronization.Monitoring;
using CalbeLor.LegacyMigrator.Core.Synchronization.Scheduling;
using static CalbeLor.LegacyMigrator.Core.Synchronization.Domain.SynchronizationJobStatus;

namespace CalbeLor.LegacyMigrator.Tests;

public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// Fixed UTC instant that the schedule tests pass in explicitly, so due times and retry offsets
    /// are exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    public SyncTests() => SyncLocalFiles.Root = Directory.CreateTempSubdirectory("sync-tests").FullName;

    public void Dispose() => Directory.Delete(SyncLocalFiles.Root, recursive: true);

    [Fact]
    public async Task Schedules_round_trip_and_only_enabled_ones_inside_their_window_are_due()
    {
        var manager = new ScheduleManager();
        // By default dueIn of -1 puts NextRunUtc one minute before Now, so the schedule is already
        // due; dueIn 5 puts it in the future, and until a day back closes its active window.
        SynchronizationSchedule Make(string name, bool enabled = true, int dueIn = -1, DateTimeOffset? until = null) => new()
        {
            Name = name, Enabled = enabled, NextRunUtc = Now.AddMinutes(dueIn), ActiveUntil = until,
            Frequency = new() { Type = ScheduleFrequencyType.Weekly, DailyTime = new TimeOnly(6, 30), DaysOfWeek = [DayOfWeek.Monday] },
        };
        var due = Make("due");
        foreach (var schedule in new[] { due, Make("paused", enabled: false), Make("later", dueIn: 5), Make("ended", until: Now.AddDays(-1)) })
            await manager.SaveAsync(schedule);
        // Saving again under the same Id replaces the stored schedule, which is why the list below
        // still counts 4.
        due.ConsecutiveFailures = 2;
        await manager.SaveAsync(due);

        var stored = (await manager.GetAsync(due.Id))!;
        Assert.Equal(4, (await manager.ListAsync()).Count);
        Assert.Equal((2, ScheduleFrequencyType.Weekly, new TimeOnly(6, 30), DayOfWeek.Monday),
            (stored.ConsecutiveFailures, stored.Frequency.Type, stored.Frequency.DailyTime, stored.Frequency.DaysOfWeek.Single()));
        // Only "due" qualifies: "paused" is disabled, "later" is five minutes ahead and "ended"
        // has an ActiveUntil in the past.
        Assert.Equal(["due"], (await manager.GetDueSchedulesAsync(Now)).Select(s => s.Name));
    }

    /// <summary>
    /// Failures back off as 2 to the power of the new failure count: 0→1 waits 2 s and 2→3 waits 8
    /// s. At the fourth failure the retry gives way to the 30-minute cadence (1800 s), and a
    /// completed run resets the count to 0.
    /// </summary>
    [Theory]
    [InlineData(Completed, 2, 0, 1800)]
    [InlineData(Failed, 0, 1, 2)]
    [InlineData(Failed, 2, 3, 8)]
    [InlineData(Failed, 3, 4, 1800)]
    public void A_run_sets_the_next_run_by_cadence_or_retry_policy(SynchronizationJobStatus status, int failuresBefore, int failuresAfter, int nextInSeconds)
    {
        var schedule = new SynchronizationSchedule { ConsecutiveFailures = failuresBefore, Frequency = new() { Type = ScheduleFrequencyType.EveryMinutes, Interval = 30 } };
        ScheduleManager.RecordRun(schedule, status, Now);
        Assert.Equal((failuresAfter, Now.AddSeconds(nextInSeconds), status.ToString()), (schedule.ConsecutiveFailures, schedule.NextRunUtc, schedule.LastRunStatus));
    }

    [Fact]
    public async Task Engine_refuses_an_overlapping_job_and_records_a_failed_destination_with_its_message()
    {
        // entered signals that the first job has reached its destination, and release holds it
        // there, so the second run is sure to overlap it.
        var entered = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var profile = new MigrationProfile();
        var engine = new SynchronizationEngine(new Destination(async _ =>
        {
            entered.SetResult();
            await release.Task;
            throw new InvalidOperationException("The destination refused the batch.");
        }));
        var statuses = new List<SynchronizationJobStatus>();
        engine.JobProgressChanged += (_, job) => statuses.Add(job.Status);
        var first = engine.ExecuteAsync(profile, new SyncScope { EntityTypes = [MigrationModule.Receipts] });
        await entered.Task;

        // A separate engine instance still refuses this scope because Receipts is already being
        // synchronized, so overlap detection spans engine instances.
        var refused = await new SynchronizationEngine().ExecuteAsync(profile, new SyncScope { EntityTypes = [MigrationModule.ItemCodes, MigrationModule.Receipts] });
        release.SetResult();
        var failed = await first;
        MigrationProfile? seen = null;
        var validated = await new SynchronizationEngine(new Destination(p => { seen = p; return Task.CompletedTask; }))
            .ExecuteAsync(profile, new SyncScope { EntityTypes = [MigrationModule.ItemCodes, MigrationModule.Receipts], UpsertMode = UpsertMode.ValidateOnly, BatchSize = 50 });

        Assert.Equal((Failed, SyncErrorMessages.OverlappingJob(MigrationModule.Receipts)), (refused.Job.Status, refused.Job.ErrorMessage));
        // The destination's exception is caught and its message becomes the job error, so the
        // awaited result reports Failed rather than throwing.
        Assert.Equal((Failed, "The destination refused the batch.", false), (failed.Job.Status, failed.Job.ErrorMessage, failed.IsClean));
        Assert.Equal([Retrieving, Failed], statuses);
        // In validate-only mode the destination sees a profile with DryRun on, BatchSize 50 and
        // both modules, while the caller's profile keeps DryRun off.
        Assert.Equal((Completed, true, 50, 2, false), (validated.Job.Status, seen!.Options.DryRun, seen.Options.BatchSize, seen.Options.SelectedModules.Count, profile.Options.DryRun));
        // The audit records all three runs of this test, newest first: the validate-only
        // completion, then the two failures.
        Assert.Equal([Completed, Failed, Failed], (await new SynchronizationAuditService(null).ListJobsAsync(string.Empty)).Select(j => j.Status));
    }

    [Theory]
    [InlineData(Synchronizing, 7, true)]
    [InlineData(Synchronizing, 1, false)]
    [InlineData(Completed, 7, false)]
    public void Jobs_left_active_for_hours_are_closed_as_failed(SynchronizationJobStatus status, int hoursAgo, bool closed)
    {
        // Only an active job started 7 hours ago counts as stale; one hour is too recent, and a
        // Completed job is never reopened.
        var job = new SynchronizationJob { Status = status, StartedUtc = DateTimeOffset.UtcNow.AddHours(-hoursAgo) };
        Assert.Equal((closed, closed ? Failed : status), (SyncJobMaintenance.TryReconcileStale(job), job.Status));
    }

    /// <summary>
    /// Two hours since success with no failures is healthy. Thirty hours, one failure or no
    /// checkpoint at all gives a warning, and 50 hours or three failures is critical.
    /// </summary>
    [Theory]
    [InlineData(2, 0, SyncHealthLevel.Healthy)]
    [InlineData(30, 0, SyncHealthLevel.Warning)]
    [InlineData(2, 1, SyncHealthLevel.Warning)]
    [InlineData(null, 0, SyncHealthLevel.Warning)]
    [InlineData(2, 3, SyncHealthLevel.Critical)]
    [InlineData(50, 0, SyncHealthLevel.Critical)]
    public async Task Health_follows_the_last_success_and_the_jobs_failed_since(int? hoursSinceSuccess, int failedJobs, SyncHealthLevel level)
    {
        if (hoursSinceSuccess is { } hours)
            await new SynchronizationCheckpointStore().SaveAsync(new() { TenantId = "t1", LastSuccessfulUtc = DateTimeOffset.UtcNow.AddHours(-hours) });
        var audit = new SynchronizationAuditService(null);
        // Three failed jobs for tenant "other" are saved in every case, so levels differing by
        // failedJobs show that only t1's jobs are counted.
        for (var i = 0; i < 3; i++)
        {
            await audit.SaveJobAsync(new SynchronizationJob { TenantId = "other", Status = Failed });
            if (i < failedJobs) await audit.SaveJobAsync(new SynchronizationJob { TenantId = "t1", Status = Failed });
        }

        Assert.Equal(level, (await new SyncHealthService().EvaluateAsync("t1")).Level);
    }

    [Fact]
    public async Task The_database_destination_refuses_a_third_party_scope()
    {
        var result = await new SynchronizationEngine().ExecuteAsync(new MigrationProfile(),
            new SyncScope { SourceKind = SyncSourceKind.ThirdPartyApi, Destination = SyncDestinationKind.Database, EntityTypes = [MigrationModule.Receipts] });
        Assert.Equal(Failed, result.Job.Status);
        Assert.Contains("third-party source synchronizes only through the REST API destination", result.Job.ErrorMessage);
    }

    [Fact]
    public void A_schedule_whose_window_has_not_begun_is_next_due_at_its_first_slot_inside_it()
    {
        var schedule = new SynchronizationSchedule { ActiveFrom = Now.AddDays(3), Frequency = new() { Type = ScheduleFrequencyType.Daily, DailyTime = new TimeOnly(2, 0) } };
        ScheduleManager.RecordRun(schedule, Completed, Now);
        // When the window starts three days out, the next run is the first daily 02:00 slot on or
        // after ActiveFrom, not the slot that follows Now.
        Assert.Equal(schedule.Frequency.ComputeUpcomingRuns(Now, 1, schedule.ActiveFrom).Single(), schedule.NextRunUtc);
    }

    [Fact]
    public async Task Validate_only_jobs_are_not_the_last_success_nor_end_a_failure_streak()
    {
        var audit = new SynchronizationAuditService(null);
        await audit.SaveJobAsync(new SynchronizationJob { TenantId = "t1", Status = Failed, StartedUtc = DateTimeOffset.UtcNow.AddHours(-2) });
        // Both forms of validate-only are saved, the ValidateOnly flag and
        // UpsertMode.ValidateOnly, and neither counts as a success or clears the earlier failure.
        await audit.SaveJobAsync(new SynchronizationJob { TenantId = "t1", Status = Completed, CompletedUtc = DateTimeOffset.UtcNow, Scope = new() { ValidateOnly = true } });
        await audit.SaveJobAsync(new SynchronizationJob { TenantId = "t1", Status = Completed, CompletedUtc = DateTimeOffset.UtcNow, Scope = new() { UpsertMode = UpsertMode.ValidateOnly } });

        var report = await new SyncHealthService().EvaluateAsync("t1");
        Assert.Equal((null, 1), (report.LastSuccessfulSync, report.PendingErrors));
    }

    /// <summary>
    /// Stub database destination that awaits the test's delegate, then returns the job with empty
    /// collections and the clean flag set; any exception the delegate throws reaches the engine.
    /// </summary>
    private sealed class Destination(Func<MigrationProfile, Task> run) : IDestinationProvider
    {
        public SyncDestinationKind Kind => SyncDestinationKind.Database;

        public Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public async Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, SynchronizationJob job,
            Action<SynchronizationJob>? onProgress = null, CancellationToken cancellationToken = default)
        {
            await run(profile);
            return new(job, [], [], true);
        }
    }
}
