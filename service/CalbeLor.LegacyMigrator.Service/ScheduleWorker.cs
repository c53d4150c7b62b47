/*
 * Polls on a fixed interval for due synchronization schedules, runs each through the
 * synchronization engine with the profile it names, and writes the outcome back onto the stored
 * schedule. ExecuteAsync runs one pass at once and then one per timer tick. Each pass reads the
 * due schedules and executes them one after another; a missing profile or a run that throws is
 * recorded as Failed. The schedule, profile and engine objects are created once per worker and
 * shared by every pass. Stopping the host cancels the current wait or run and ends the loop
 * without an error.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Synchronization.Scheduling;

namespace CalbeLor.LegacyMigrator.Service;

/// <summary>
/// Every PollSeconds (setting, default 30) runs each due schedule with the profile it names, then stamps
/// last run, next run and consecutive failures on the schedule by its retry policy.
/// </summary>
public sealed class ScheduleWorker(ILogger<ScheduleWorker> logger, IConfiguration configuration) : BackgroundService
{
    /// <summary>The service name the app's Schedules page looks up.</summary>
    public const string ServiceName = "CalbeLorLegacyMigratorSync";

    private readonly ScheduleManager _schedules = new();
    private readonly ProfileStore _profiles = new();
    private readonly SynchronizationEngine _engine = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Read once at start; a missing setting gives 30 seconds, and Math.Max turns 0 or a
        // negative value into one second, which PeriodicTimer needs because it rejects a period
        // that is not positive.
        TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, configuration.GetValue("PollSeconds", 30)));
        logger.LogInformation("Running due schedules from {Folder} every {Interval}.", SyncLocalFiles.Root, interval);
        using var timer = new PeriodicTimer(interval);
        // Only cancellation by the stopping token is swallowed; any other
        // OperationCanceledException still ends ExecuteAsync with an error.
        try
        {
            // A do/while, so the first pass runs on start-up instead of one interval later.
            do
            {
                await RunDueAsync(stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunDueAsync(CancellationToken stoppingToken)
    {
        IReadOnlyList<SynchronizationSchedule> due;
        try
        {
            // Due-ness is judged at the current UTC time. A read failure skips the whole pass and
            // the next tick tries again, while cancellation passes through and ends the loop.
            due = await _schedules.GetDueSchedulesAsync(DateTimeOffset.UtcNow, stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Could not read the schedules.");
            return;
        }

        // Schedules run one at a time in the order returned, so a long run delays the schedules
        // after it and the next poll.
        foreach (SynchronizationSchedule schedule in due)
        {
            logger.LogInformation("Running schedule {Name}: {Summary}", schedule.Name, schedule.HumanReadableSummary());
            SynchronizationJobStatus status;
            try
            {
                // A missing profile is raised as an exception so that it takes the same Failed
                // path as a run that throws.
                MigrationProfile profile = await _profiles.LoadAsync(schedule.ProfileName, stoppingToken)
                    ?? throw new InvalidOperationException($"Profile '{schedule.ProfileName}' was not found.");
                var result = await _engine.ExecuteAsync(profile, schedule.ToScope(), stoppingToken);
                status = result.Job.Status;
                logger.Log(status == SynchronizationJobStatus.Failed ? LogLevel.Warning : LogLevel.Information,
                    "Schedule {Name}: {Summary}", schedule.Name, SyncErrorMessages.RunSummary(result));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded here, so a stop during a run leaves that schedule
                // without a recorded run.
                status = SynchronizationJobStatus.Failed;
                logger.LogError(ex, "Schedule {Name} could not run.", schedule.Name);
            }

            // Stamped on the stored copy, so edits made in the app while it ran are kept; a deleted schedule stays deleted.
            SynchronizationSchedule? current = await _schedules.GetAsync(schedule.Id, CancellationToken.None);
            if (current is null) continue;
            ScheduleManager.RecordRun(current, status, DateTimeOffset.UtcNow);
            // The read and save use CancellationToken.None so a run that has finished is still
            // recorded when the host starts stopping at that moment.
            await _schedules.SaveAsync(current, CancellationToken.None);
            logger.LogInformation("Schedule {Name}: {Status}; next run {Next:u}; {Failures} consecutive failure(s).",
                current.Name, current.LastRunStatus, current.NextRunUtc, current.ConsecutiveFailures);
        }
    }
}
