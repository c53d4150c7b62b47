/*
 * Describes one prepared migration as a plain settable object. Construction fills in defaults:
 * schema version 1, a fresh identifier, a fixed source profile id, the creation time, the running
 * assembly's version and the Ready phase. Everything else starts empty or null until the caller
 * fills it in.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Pipeline;

namespace CalbeLor.LegacyMigrator.Core.Packages;

public sealed class MigrationPackage
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and each new instance draws its own
    /// identifier.
    /// </summary>
    public string PackageId { get; set; } = Guid.NewGuid().ToString("N");
    public string SourceProfileId { get; set; } = "ege-invoicing-to-calbelor";
    public string DisplayName { get; set; } = "Migration package";
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Falls back to "unknown" when the assembly carries no version.
    /// </summary>
    public string ClientVersion { get; set; } = typeof(MigrationPackage).Assembly.GetName().Version?.ToString() ?? "unknown";
    public string? Author { get; set; }
    public string[] SelectedModules { get; set; } = [];
    /// <summary>
    /// The case-insensitive comparer belongs only to this default instance. A dictionary assigned
    /// through the setter keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, RollbackCapability> RollbackByModule { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public MappingDocument? Mappings { get; set; }
    public string? SourceDatabaseName { get; set; }
    public string? TargetTenantId { get; set; }
    public string? TargetEnvironment { get; set; }
    public MigrationPipelinePhase PreparedPhase { get; set; } = MigrationPipelinePhase.Ready;
}
