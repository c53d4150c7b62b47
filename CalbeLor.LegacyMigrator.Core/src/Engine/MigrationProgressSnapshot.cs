/*
 * Holds one immutable progress record for a whole run and derives an overall completion fraction
 * from its per-module snapshots.
 */
namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>Whole-run progress: one immutable snapshot per module plus run-wide counters.</summary>
public sealed record MigrationProgressSnapshot(
    Guid RunId,
    IReadOnlyList<ModuleProgress> Modules,
    bool IsPaused,
    int Errors,
    int Warnings)
{
    public double OverallFraction
    {
        get
        {
            long total = 0;
            long processed = 0;
            foreach (ModuleProgress module in Modules)
            {
                if (module.State == ModuleState.Skipped) continue;
                total += module.Total;
                processed += module.Processed;
            }

            // Skipped modules add to neither sum, so 50 of 100 plus 0 of 100 gives 0.25; a zero or
            // negative total yields 0.
            return total <= 0 ? 0d : Math.Clamp((double)processed / total, 0d, 1d);
        }
    }
}
