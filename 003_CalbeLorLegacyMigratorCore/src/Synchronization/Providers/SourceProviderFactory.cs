using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Providers;

// SKELETON (issue 8)
public static class SourceProviderFactory
{
    public static ISourceProvider Create(MigrationProfile profile) => throw new NotImplementedException();
}

// SKELETON (issue 8)
public sealed class DatabaseDestinationProvider : IDestinationProvider
{
    public SyncDestinationKind Kind => throw new NotImplementedException();
    public Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, SynchronizationJob job, Action<SynchronizationJob>? onProgress = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}

// SKELETON (issue 8)
public sealed class RestApiDestinationProvider : IDestinationProvider
{
    public SyncDestinationKind Kind => throw new NotImplementedException();
    public Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, SynchronizationJob job, Action<SynchronizationJob>? onProgress = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
