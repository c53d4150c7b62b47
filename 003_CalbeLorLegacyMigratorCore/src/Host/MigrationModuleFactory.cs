using CalbeLor.LegacyMigrator.Core.Abstractions;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Host;

// SKELETON (issue 4)
public static class MigrationModuleFactory
{
    public static IModuleMigrator CreateMigrator(MigrationModule module) => throw new NotImplementedException();

    public static IAsyncEnumerable<object> ExtractAsObjectsAsync(MigrationModule module, MigrationRunContext context, CancellationToken cancellationToken) =>
        throw new NotImplementedException();

    public static bool IsExcludedByOrganisation(MigrationModule module, MigrationRunContext context, object document) =>
        throw new NotImplementedException();

    public static string SerializeDocuments(IReadOnlyList<object> documents) => throw new NotImplementedException();

    public static Task<HostBatchResult> ProcessJsonBatchAsync(MigrationModule module, MigrationRunContext context, string json, CancellationToken cancellationToken) =>
        throw new NotImplementedException();
}
