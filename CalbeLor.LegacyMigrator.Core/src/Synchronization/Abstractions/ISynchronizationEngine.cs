/*
 * Contract for the job orchestrator: preview and execute both take a profile and a scope,
 * cancellation targets a job by its id, and progress arrives as events that carry the job.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Orchestrates one synchronization job from source read through destination write and verification.</summary>
public interface ISynchronizationEngine
{
    event EventHandler<SynchronizationJob> JobProgressChanged;
    Task<SyncPreviewResult> PreviewAsync(MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default);
    Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default);
    Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// CurrentJob is get-only and declared non-nullable.
    /// </summary>
    SynchronizationJob CurrentJob { get; }
}
