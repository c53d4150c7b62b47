/*
 * Formats a session checkpoint into short labels and a one-line summary for display.
 */
using CalbeLor.LegacyMigrator.Core.Sessions;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed class RecentCheckpointItem(MigrationCheckpoint checkpoint)
{
    public MigrationCheckpoint Checkpoint { get; } = checkpoint;

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens; the first eight are kept.
    /// </summary>
    public string ShortId => Checkpoint.RunId.ToString("N")[..8];

    /// <summary>
    /// A checkpoint with no current module shows a dash.
    /// </summary>
    public string ModuleLabel => Checkpoint.CurrentModule?.ToString() ?? "—";

    public string PhaseLabel => Checkpoint.Phase.ToString();

    public string WhenLabel => Checkpoint.UpdatedAtUtc.ToLocalTime().ToString("g");

    public string Summary =>
        $"{ShortId} · {PhaseLabel} · {ModuleLabel} · batch {Checkpoint.LastSuccessfulBatchSequence} · {Checkpoint.Status}";
}
