using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Mapping;

namespace CalbeLor.LegacyMigrator.Core.Packages;

// SKELETON (issue 6)
public static class MigrationPackageExporter
{
    public static IReadOnlyDictionary<string, RollbackCapability> DefaultRollbackPolicies() => throw new NotImplementedException();

    public static string RollbackLabel(RollbackCapability capability) => throw new NotImplementedException();

    public static MigrationPackage FromProfile(MigrationProfile profile, MappingDocument mappings) => throw new NotImplementedException();

    public static Task<string> ExportAsync(MigrationPackage package, string? path = null, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}

// SKELETON (issue 6)
public static class MigrationPackageImporter
{
    public static Task<MigrationPackage> LoadAsync(string path, CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public static void ApplyToProfile(MigrationPackage package, MigrationProfile profile) => throw new NotImplementedException();
}
