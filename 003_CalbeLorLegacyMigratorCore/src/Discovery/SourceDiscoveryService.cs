using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Discovery;

// SKELETON (issue 6)
public sealed record SourceDiscoveryReport(IReadOnlyDictionary<MigrationModule, long> ModuleDocumentCounts);

public static class SourceDiscoveryService
{
    public static Task<SourceDiscoveryReport> DiscoverAsync(
        string sourceConnectionString, IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
