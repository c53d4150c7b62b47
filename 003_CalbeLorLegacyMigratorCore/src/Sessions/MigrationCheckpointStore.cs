namespace CalbeLor.LegacyMigrator.Core.Sessions;

// SKELETON (issue 4)
public sealed class MigrationCheckpointStore(string? targetConnectionString = null)
{
    public Task EnsureCreatedAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task SaveAsync(MigrationCheckpoint checkpoint, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<IReadOnlyList<MigrationCheckpoint>> ListRecentAsync(int count, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task DeleteAsync(Guid runId, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<int> PruneLocalAsync(int keep, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
