namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>Lifecycle status for a synchronization job.</summary>
/// <remarks>Completed, Failed, PartiallyCompleted and Cancelled are end states; RetryPending runs again.</remarks>
public enum SynchronizationJobStatus
{
    Scheduled,
    Queued,
    Running,
    Retrieving,
    Validating,
    Synchronizing,
    Verifying,
    Completed,
    Failed,
    PartiallyCompleted,
    Cancelled,
    RetryPending
}
