/*
 * Holds the current phase of one migration alongside its source profile, which the constructor
 * requires to be non-null. Callers move it along with SetPhase.
 */
namespace CalbeLor.LegacyMigrator.Core.Pipeline;

public sealed class MigrationPipeline : IMigrationPipeline
{
    public MigrationPipeline(IMigrationSourceProfile sourceProfile)
    {
        SourceProfile = sourceProfile ?? throw new ArgumentNullException(nameof(sourceProfile));
    }

    public MigrationPipelinePhase Phase { get; private set; }

    public IMigrationSourceProfile SourceProfile { get; }

    public event EventHandler<MigrationPipelinePhase>? PhaseChanged;

    /// <summary>
    /// Stores the phase before raising the event, so handlers read the new value. The event fires
    /// even when the phase is unchanged.
    /// </summary>
    public void SetPhase(MigrationPipelinePhase phase)
    {
        Phase = phase;
        PhaseChanged?.Invoke(this, phase);
    }
}
