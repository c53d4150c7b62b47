/*
 * Decides whether a failure is worth retrying, and runs an operation in a retry loop whose pauses
 * grow exponentially with random jitter. ExecuteAsync checks IsTransient only after an attempt
 * fails while attempts remain; otherwise the exception propagates unchanged.
 */
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Classifies operational faults expected during a long-running migration and applies the bounded
/// retry policy without the executor needing to understand individual database errors.
/// </summary>
public static class TransientErrors
{
    private static readonly HashSet<int> RetryableNumbers =
    [
        -2, 64, 233, 1205, 20, 4060, 10053, 10054, 10060, 10928, 10929, 40197, 40501, 40613, 49918, 49919, 49920,
    ];

    /// <summary>
    /// A SqlException counts if any of its errors has a listed number; a TimeoutException always
    /// counts, any other exception never does.
    /// </summary>
    public static bool IsTransient(Exception exception) => exception switch
    {
        SqlException ex => ex.Errors.Cast<SqlError>().Any(e => RetryableNumbers.Contains(e.Number)),
        TimeoutException => true,
        _ => false,
    };

    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        int maxAttempts,
        TimeSpan baseDelay,
        Action<int, Exception, TimeSpan>? onRetry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // No loop condition: it ends only by returning or by an exception escaping, so maxAttempts
        // of 1 or less never retries.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransient(ex))
            {
                var exponential = TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1));
                // Example: baseDelay 500 ms at attempt 3 gives a 2000 ms ceiling, and the pause is
                // drawn uniformly between 0 and that.
                var jittered = TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * exponential.TotalMilliseconds);
                onRetry?.Invoke(attempt, ex, jittered);
                await Task.Delay(jittered, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
