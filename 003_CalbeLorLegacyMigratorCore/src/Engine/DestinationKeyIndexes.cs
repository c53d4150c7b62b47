using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

// SKELETON (issue 4)
public static class DestinationKeyIndexes
{
    public static Task<IReadOnlyList<MigrationDestinationKeys.Lookup>> FindMissingAsync(
        string targetConnectionString, IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public static Task CreateAsync(
        string targetConnectionString, IEnumerable<MigrationDestinationKeys.Lookup> missing, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
