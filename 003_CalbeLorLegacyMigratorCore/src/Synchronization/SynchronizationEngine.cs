using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization;

// SKELETON (issue 8)
public sealed class SynchronizationEngine : ISynchronizationEngine
{
    public event EventHandler<SynchronizationJob>? JobProgressChanged;

    public SynchronizationJob CurrentJob => throw new NotImplementedException();

    public Task<SyncPreviewResult> PreviewAsync(MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
