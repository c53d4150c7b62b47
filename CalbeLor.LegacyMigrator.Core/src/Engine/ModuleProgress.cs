namespace CalbeLor.LegacyMigrator.Core.Engine;

using CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Point-in-time progress for one module. Immutable — published to the UI to drive
/// the overall/module progress bars, per-module counts, throughput and ETA.
/// </summary>
public sealed record ModuleProgress
{
    public required MigrationModule Module { get; init; }

    public required ModuleState State { get; init; }

    /// <summary>Current stage within the module.</summary>
    public string Stage { get; init; } = string.Empty;

    /// <summary>Expected document count (0 when unknown).</summary>
    public long Total { get; init; }

    /// <summary>Documents handled so far (success + failure + skipped).</summary>
    public long Processed { get; init; }

    public long Succeeded { get; init; }

    public long Failed { get; init; }

    public long Skipped { get; init; }

    public long DuplicatesPrevented { get; init; }

    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Rate stays 0 until more than half a second has elapsed, so a first fast batch cannot show a
    /// wildly inflated rate. Example: 100 processed in 0.4 s gives 0.
    /// </summary>
    public double DocumentsPerSecond =>
        Elapsed.TotalSeconds > 0.5 ? Processed / Elapsed.TotalSeconds : 0;

    /// <summary>Estimated time remaining, or <c>null</c> when it cannot be estimated yet.</summary>
    public TimeSpan? Eta
    {
        get
        {
            double rate = DocumentsPerSecond;
            // Null while the rate is 0, the total is unknown, or processed has reached the total.
            // Example: total 1000, processed 400 at 20/s gives 30 s.
            return rate > 0 && Total > 0 && Processed < Total
                ? TimeSpan.FromSeconds((Total - Processed) / rate)
                : null;
        }
    }

    /// <summary>Progress as a 0..1 fraction; 0 when the total is unknown.</summary>
    public double Fraction => Total <= 0 ? 0d : Math.Clamp((double)Processed / Total, 0d, 1d);
}
