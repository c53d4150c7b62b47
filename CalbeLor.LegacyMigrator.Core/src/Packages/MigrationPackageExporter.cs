using System.Text.Json;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Logging;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Pipeline;

namespace CalbeLor.LegacyMigrator.Core.Packages;

/// <summary>
/// Writes a profile's modules, mappings and target identity as a JSON package. The package type
/// holds no connection strings, passwords or API keys, so none can leave with it.
/// </summary>
public static class MigrationPackageExporter
{
    /// <summary>The item-code catalogue is shared by every document, so only documents roll back, and only through the ledger.</summary>
    public static IReadOnlyDictionary<string, RollbackCapability> DefaultRollbackPolicies() =>
        Enum.GetValues<MigrationModule>().ToDictionary(
            m => m.ToString(),
            m => m == MigrationModule.ItemCodes ? RollbackCapability.NotAvailable : RollbackCapability.LedgerBounded,
            StringComparer.OrdinalIgnoreCase);

    public static string RollbackLabel(RollbackCapability capability) => capability switch
    {
        RollbackCapability.LedgerBounded => "Rollback limited to records in the migration ledger",
        _ => "No rollback; migrated records stay in the target",
    };

    public static MigrationPackage FromProfile(MigrationProfile profile, MappingDocument mappings)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return new MigrationPackage
        {
            SourceProfileId = mappings.SourceProfileId,
            DisplayName = profile.Name,
            Author = mappings.Author ?? Environment.UserName,
            SelectedModules = [.. ModuleDependencyGraph.Order(profile.Options.SelectedModules).Select(m => m.ToString())],
            RollbackByModule = new(DefaultRollbackPolicies(), StringComparer.OrdinalIgnoreCase),
            Mappings = mappings,
            SourceDatabaseName = profile.Source.Database,
            TargetTenantId = profile.Target.TenantId,
            TargetEnvironment = profile.Api.UseSecureApi
                ? profile.Api.TargetEnvironment.ToString()
                : profile.Target.IsProductionTarget ? "Production" : "Non-production",
        };
    }

    /// <summary>Saves to <paramref name="path"/>, or to a new time-stamped file in the reports folder.</summary>
    public static async Task<string> ExportAsync(MigrationPackage package, string? path = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        path ??= MigrationLog.ReportPath("package", "json");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, package, MappingDocumentStore.JsonOptions, cancellationToken).ConfigureAwait(false);
        return path;
    }
}

public static class MigrationPackageImporter
{
    public static async Task<MigrationPackage> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<MigrationPackage>(stream, MappingDocumentStore.JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The file holds no migration package.");
    }

    /// <summary>Applies the package's known modules (when it lists any) and its organisation mappings.</summary>
    public static void ApplyToProfile(MigrationPackage package, MigrationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(profile);
        var modules = package.SelectedModules
            .Select(name => Enum.TryParse<MigrationModule>(name, true, out var module) ? module : (MigrationModule?)null)
            .OfType<MigrationModule>()
            .ToHashSet();
        if (modules.Count > 0)
            profile.Options.SelectedModules = modules;
        if (package.Mappings is not null)
            new MappingDocumentStore().ApplyToProfile(package.Mappings, profile);
    }
}
