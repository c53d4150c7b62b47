/*
 * Relates pipeline phases to a fixed list of numbered wizard steps and uses that list to decide
 * page access. IndexOf turns a phase into a position in the list. IsPageUnlocked compares that
 * position, or raw enum order, against per-page thresholds in wizard mode. NextPageHint walks the
 * operator's checklist in a fixed order and names the first page still needing attention.
 */
namespace CalbeLor.LegacyMigrator.Core.Pipeline;

/// <summary>
/// Maps the internal state machine onto the operator-facing 12-step journey.
/// </summary>
public sealed record LifecycleStep(
    MigrationPipelinePhase Phase,
    string Title,
    string ShortLabel,
    int Order);

public static class MigrationLifecycle
{
    /// <summary>
    /// The last two steps share Completed. IndexOf stops at the first match, so Completed always
    /// maps to 10 and the Audit step's index 11 is never returned.
    /// </summary>
    public static IReadOnlyList<LifecycleStep> ForwardSteps { get; } =
    [
        new(MigrationPipelinePhase.Created, "Connect", "01", 1),
        new(MigrationPipelinePhase.Discovering, "Discover", "02", 2),
        new(MigrationPipelinePhase.Profiling, "Profile", "03", 3),
        new(MigrationPipelinePhase.Validating, "Validate", "04", 4),
        new(MigrationPipelinePhase.Ready, "Map / Plan", "05", 5),
        new(MigrationPipelinePhase.DryRun, "Simulate", "06", 6),
        new(MigrationPipelinePhase.AwaitingConfirmation, "Review", "07", 7),
        new(MigrationPipelinePhase.Migrating, "Migrate", "08", 8),
        new(MigrationPipelinePhase.Verifying, "Verify", "09", 9),
        new(MigrationPipelinePhase.Reconciling, "Reconcile", "10", 10),
        new(MigrationPipelinePhase.Completed, "Complete", "11", 11),
        new(MigrationPipelinePhase.Completed, "Audit", "12", 12)
    ];

    /// <summary>
    /// Returns the zero-based list position of the phase's first step. Phases outside the list fall
    /// back to the switch below: RolledBack, RollbackBlocked, Failed and Paused land on 7, the
    /// Migrate step, and any other phase lands on 0.
    /// </summary>
    public static int IndexOf(MigrationPipelinePhase phase)
    {
        for (var i = 0; i < ForwardSteps.Count; i++)
        {
            if (ForwardSteps[i].Phase == phase)
            {
                return i;
            }
        }

        return phase switch
        {
            MigrationPipelinePhase.RolledBack or
            MigrationPipelinePhase.RollbackBlocked or
            MigrationPipelinePhase.Failed or
            MigrationPipelinePhase.Paused => 7,
            _ => 0
        };
    }

    public static bool IsPageUnlocked(
        string pageTitle,
        MigrationPipelinePhase phase,
        bool wizardMode,
        bool connectionsComplete,
        bool mappingComplete,
        bool optionsReviewed,
        bool preflightPassed)
    {
        // With the wizard off, every page is open regardless of phase or flags.
        if (!wizardMode)
        {
            return true;
        }

        // Unknown titles are open. Mapping opens from Discovering (index 1) onward and Options
        // from Ready (index 4) onward. The failure phases count as index 7, so they also open
        // both. The Run range test uses the enum's numeric order, not the step list.
        return pageTitle switch
        {
            "Command Center" or "Logs" or "Connections" => true,
            "Mapping" => connectionsComplete || IndexOf(phase) >= 1,
            "Options" => mappingComplete || IndexOf(phase) >= 4,
            "Run" => optionsReviewed || preflightPassed ||
                     phase is (>= MigrationPipelinePhase.Ready and <= MigrationPipelinePhase.Completed) or MigrationPipelinePhase.PartiallyCompleted,
            _ => true
        };
    }

    /// <summary>
    /// Every path returns a page title, so the result is not null here.
    /// </summary>
    public static string? NextPageHint(
        MigrationPipelinePhase phase,
        bool connectionsComplete,
        bool mappingComplete,
        bool optionsReviewed,
        bool preflightPassed)
    {
        if (!connectionsComplete)
        {
            return "Connections";
        }

        if (!mappingComplete)
        {
            return "Mapping";
        }

        if (!optionsReviewed)
        {
            return "Options";
        }

        // Uses enum numeric order: without a passed preflight, any phase at or before Validating
        // is sent to Run.
        if (!preflightPassed && phase <= MigrationPipelinePhase.Validating)
        {
            return "Run";
        }

        if (preflightPassed && phase == MigrationPipelinePhase.Ready)
        {
            return "Run";
        }

        return "Command Center";
    }
}
