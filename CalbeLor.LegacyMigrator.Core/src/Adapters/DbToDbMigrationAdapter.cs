/*
 * Exposes one privately owned MigrationRunner through a thin facade: pausing, resuming, running
 * and progress subscription all forward straight to that runner. Disposing the adapter disposes
 * the runner, so the adapter owns its lifetime.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Adapters;

public sealed class DbToDbMigrationAdapter : IDisposable
{
    private readonly MigrationRunner _runner = new();

    /// <summary>
    /// These accessors forward to the runner's event, so handlers attach to and detach from the
    /// runner itself and are not stored here.
    /// </summary>
    public event EventHandler<MigrationProgressSnapshot>? ProgressChanged
    {
        add => _runner.ProgressChanged += value;
        remove => _runner.ProgressChanged -= value;
    }

    public bool IsPaused => _runner.IsPaused;

    public void Pause() => _runner.Pause();

    public void Resume() => _runner.Resume();

    /// <summary>
    /// The optional sync scope and checkpoint store default to null and are passed through
    /// unchanged, along with the token.
    /// </summary>
    public Task<MigrationRunResult> RunAsync(
        MigrationProfile profile,
        MigrationEnvironment environment,
        CancellationToken cancellationToken = default,
        SyncScope? syncScope = null,
        ISynchronizationCheckpointStore? checkpointStore = null) =>
        _runner.RunAsync(profile, environment, cancellationToken, syncScope, checkpointStore);

    public void Dispose() => _runner.Dispose();
}

public sealed record ApiRunTotals(
    long Succeeded,
    long Failed,
    long Skipped,
    long DuplicatesPrevented);
