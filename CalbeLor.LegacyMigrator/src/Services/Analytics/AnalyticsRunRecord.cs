/*
 * Immutable records hold one migration run's status, timing and counts, plus per-module counts
 * tied to a run by its identifier; the run record also builds a one-line label.
 */
namespace CalbeLor.LegacyMigrator.Services.Analytics;

public sealed record AnalyticsRunRecord(
    string Id,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? EndedAtUtc,
    string Status,
    string SourceSystem,
    string SourceDatabase,
    string TargetMode,
    string Environment,
    long Total,
    long Processed,
    long Succeeded,
    long Failed,
    long Skipped,
    int WarningCount,
    int ErrorCount,
    long DurationMs,
    int HealthScore,
    string ProfileName,
    string CurrentModule,
    string CurrentStage)
{
    public string DisplayLabel
    {
        get
        {
            var time = StartedAtUtc.ToLocalTime().ToString("g");
            // The failure part appears only when nonzero: Succeeded 1200 and Failed 3 give "1,200
            // ok / 3 fail", while Failed 0 gives "1,200 ok".
            var outcome = Failed > 0 ? $"{Succeeded:N0} ok / {Failed:N0} fail" : $"{Succeeded:N0} ok";
            return $"{time} · {Status} · {outcome}";
        }
    }
}

public sealed record AnalyticsModuleRecord(
    string RunId,
    string Module,
    long SourceCount,
    long TargetCount,
    long Succeeded,
    long Failed,
    long Skipped,
    long Duplicates,
    long ValidationErrors,
    long DurationMs);
