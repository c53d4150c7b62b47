using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization;

/// <summary>
/// Plain-language sync messages. Every message names what failed, what was protected, and what the user can do — never a raw
/// exception, channel name, or SQL statement.
/// </summary>
public static class SyncErrorMessages
{
    /// <summary>A run for the module is already active.</summary>
    public static string OverlappingJob(MigrationModule module) =>
        $"Synchronization for {module} is already running. " +
        "The overlapping job was not started. Wait for the current job to finish or cancel it before retrying.";

    /// <summary>The cloud destination could not be reached mid-batch.</summary>
    public static string NetworkFailure(int batchNumber) =>
        $"Synchronization could not connect to the cloud destination. " +
        $"The network connection failed while processing batch {batchNumber}. " +
        "No records from the failed batch were marked as synchronized. The job will retry automatically according to the configured retry policy.";

    /// <summary>The destination rejected the credentials.</summary>
    public static string AuthenticationFailure() =>
        "Synchronization failed because the destination rejected the credentials. " +
        "Verify the API key or database login and test the connection before retrying.";

    /// <summary>A record failed validation against the target module's requirements.</summary>
    public static string ValidationFailure(string sourceKey, string detail) =>
        $"Record '{sourceKey}' failed validation: {detail}. " +
        "The record was not synchronized. Other valid records continue processing.";

    /// <summary>The destination ledger already holds the source identity, so the row was skipped rather than duplicated.</summary>
    public static string DuplicatePrevented(string sourceKey) =>
        $"Record '{sourceKey}' already exists in the destination and was skipped to prevent a duplicate.";

    /// <summary>Destination rows already hold source identities; update-in-place is not supported, so they are surfaced loudly instead.</summary>
    public static string UpdateConflicts(long count) =>
        $"{count:N0} record(s) already exist in the destination. In-place update is not supported yet, " +
        "so they were left unchanged and reported as conflicts instead of being overwritten.";

    /// <summary>Completed-run summary.</summary>
    public static string CompletedSummary(SynchronizationJob job) =>
        $"Synchronization completed — {job.RecordsProcessed:N0} records processed: {job.RecordsInserted:N0} inserted, " +
        $"{job.RecordsUpdated:N0} updated, {job.RecordsSkipped:N0} skipped, and {job.DuplicatesPrevented:N0} duplicates prevented.";

    /// <summary>Breakdown of how the processed records were classified during a run.</summary>
    public static string CountBreakdown(SynchronizationJob job) =>
        $"{job.RecordsProcessed:N0} processed — {job.RecordsInserted:N0} inserted, {job.RecordsUpdated:N0} updated, " +
        $"{job.RecordsSkipped:N0} already existed/skipped, " +
        (job.DuplicatesPrevented > 0 ? $"{job.DuplicatesPrevented:N0} duplicates prevented, " : string.Empty) +
        $"{job.ValidationFailures:N0} failed";

    /// <summary>Human summary for a manual run, naming source/destination, outcome, and counts precisely.</summary>
    public static string ManualRunSummary(SynchronizationJobResult result)
    {
        // The message depends only on the job's status, error message and counts; nothing else on
        // the result is read.
        var job = result.Job;
        // PartiallyCompleted appends the job's error text only when it has content, so a blank
        // message leaves just the counts. For any status not listed, an error text replaces the
        // counts entirely, and only a blank one falls back to naming the status with its counts.
        return job.Status switch
        {
            SynchronizationJobStatus.Completed =>
                $"Manual run completed: {CountBreakdown(job)}.",
            SynchronizationJobStatus.PartiallyCompleted =>
                $"Manual run partially completed: {CountBreakdown(job)}." + (string.IsNullOrWhiteSpace(job.ErrorMessage) ? string.Empty : $" {job.ErrorMessage}"),
            SynchronizationJobStatus.Cancelled =>
                $"Manual run cancelled: {CountBreakdown(job)}.",
            _ => string.IsNullOrWhiteSpace(job.ErrorMessage)
                ? $"Manual run finished with status {job.Status}: {CountBreakdown(job)}."
                : $"Manual run failed: {job.ErrorMessage}"
        };
    }

    /// <summary>Human summary for a run of any trigger.</summary>
    public static string RunSummary(SynchronizationJobResult result)
    {
        // Completed uses CompletedSummary, which leaves out validation failures; the other
        // branches use CountBreakdown, which reports them as failed.
        var job = result.Job;
        // Unlike the manual summary, an unlisted status with no error text names the status but
        // gives no counts. With error text, only that text is shown. PartiallyCompleted and
        // Cancelled keep the counts in both summaries, and PartiallyCompleted adds non-blank error
        // text after them.
        return job.Status switch
        {
            SynchronizationJobStatus.Completed =>
                CompletedSummary(job),
            SynchronizationJobStatus.PartiallyCompleted =>
                $"Synchronization partially completed: {CountBreakdown(job)}." + (string.IsNullOrWhiteSpace(job.ErrorMessage) ? string.Empty : $" {job.ErrorMessage}"),
            SynchronizationJobStatus.Cancelled =>
                $"Synchronization cancelled: {CountBreakdown(job)}.",
            _ => string.IsNullOrWhiteSpace(job.ErrorMessage)
                ? $"Synchronization finished with status {job.Status}."
                : $"Synchronization failed: {job.ErrorMessage}"
        };
    }
}
