using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Engine;

// SKELETON (issue 3): signatures fixed by callers; bodies to be written.
public sealed class MigrationEnvironment
{
    public string SourceConnectionString { get; init; } = string.Empty;
    public string TargetConnectionString { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public SchemaCatalog TargetSchema { get; init; } = new(new());
    public SchemaCatalog LegacySchema { get; init; } = new(new());
    public LookupCache Lookups { get; init; } = null!;

    public static Task<MigrationEnvironment> LoadAsync(MigrationProfile profile, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public static Task<MigrationEnvironment> LoadSourceForApiClientAsync(MigrationProfile profile, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public static Task<(string ConnectionString, string TenantId)> ResolveTargetAsync(MigrationProfile profile, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public MigrationRunContext CreateContext(
        MigrationProfile profile, Guid runId, IssueCollector issues, StatusMappingRules statusRules,
        SyncScope? syncScope = null, SynchronizationCheckpoint? checkpoint = null) =>
        throw new NotImplementedException();
}
