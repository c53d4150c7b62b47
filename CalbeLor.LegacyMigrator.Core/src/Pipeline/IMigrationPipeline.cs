namespace CalbeLor.LegacyMigrator.Core.Pipeline;

/// <summary>
/// A customer-agnostic extraction + transformation contract dedicated to one
/// source profile. Profile-specific domain knowledge lives behind this boundary
/// so the release-grade product stays extensible for additional clients later.
/// </summary>
public interface IMigrationPipeline
{
    /// <summary>
    /// Read-only here; changes go through SetPhase so the pipeline controls transitions.
    /// </summary>
    MigrationPipelinePhase Phase { get; }
    IMigrationSourceProfile SourceProfile { get; }

    /// <summary>
    /// Moves the pipeline to the given package phase.
    /// </summary>
    void SetPhase(MigrationPipelinePhase phase);
}
