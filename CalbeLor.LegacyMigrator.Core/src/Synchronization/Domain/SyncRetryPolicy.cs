/*
 * Holds a schedule's retry settings: at most four attempts, exponential backoff, a two-second
 * first delay and a thirty-second cap.
 */
namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public sealed class SyncRetryPolicy
{
    public int MaxAttempts { get; set; } = 4;
    public bool UseExponentialBackoff { get; set; } = true;
    public TimeSpan InitialDelay { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan MaxDelay { get; set; } = TimeSpan.FromSeconds(30);
}
