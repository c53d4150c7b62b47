using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// The resolved connections, introspected schemas and target lookups of one profile, loaded once
/// and shared by every module context of a run.
/// </summary>
public sealed class MigrationEnvironment
{
    public required string SourceConnectionString { get; init; }
    public required string TargetConnectionString { get; init; }
    public required string TenantId { get; init; }
    public required SchemaCatalog TargetSchema { get; init; }
    public required SchemaCatalog LegacySchema { get; init; }
    public required LookupCache Lookups { get; init; }

    /// <summary>Resolves the target, introspects both databases and loads the target lookups.</summary>
    public static async Task<MigrationEnvironment> LoadAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string source = profile.Source.BuildConnectionString();
        (string target, string tenantId) = await ResolveTargetAsync(profile, cancellationToken).ConfigureAwait(false);
        SchemaCatalog targetSchema = await SchemaIntrospector.IntrospectTargetAsync(target, cancellationToken).ConfigureAwait(false);
        SchemaCatalog legacySchema = await SchemaIntrospector.IntrospectLegacyAsync(source, cancellationToken).ConfigureAwait(false);
        LookupCache lookups = await LookupCache.LoadAsync(target, targetSchema, cancellationToken).ConfigureAwait(false);
        return new MigrationEnvironment
        {
            SourceConnectionString = source,
            TargetConnectionString = target,
            TenantId = tenantId,
            TargetSchema = targetSchema,
            LegacySchema = legacySchema,
            Lookups = lookups,
        };
    }

    /// <summary>The source side only: the Secure Migration API owns the target.</summary>
    public static async Task<MigrationEnvironment> LoadSourceForApiClientAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string source = profile.Source.BuildConnectionString();
        return new MigrationEnvironment
        {
            SourceConnectionString = source,
            TargetConnectionString = string.Empty,
            TenantId = profile.Target.TenantId,
            TargetSchema = new SchemaCatalog(new()),
            LegacySchema = await SchemaIntrospector.IntrospectLegacyAsync(source, cancellationToken).ConfigureAwait(false),
            Lookups = LookupCache.Empty,
        };
    }

    /// <summary>
    /// The tenant database's connection string: the direct tenant database when chosen, otherwise the
    /// tenant's own database from the registry, or the registry database for a tenant without one.
    /// </summary>
    public static async Task<(string ConnectionString, string TenantId)> ResolveTargetAsync(
        MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        TargetSettings target = profile.Target;
        if (!target.HasUsableConnection || string.IsNullOrWhiteSpace(target.TenantId))
        {
            throw new InvalidOperationException("The target is not set: choose a tenant and a registry or tenant database on the Connections page.");
        }

        if (target.UseDirectConnection && target.DirectTenantDatabase is not null)
        {
            return (target.DirectTenantDatabase.BuildConnectionString(), target.TenantId);
        }

        string registry = target.Registry.BuildConnectionString();
        TenantDescriptor tenant = await new TenantRegistry(registry).FindAsync(target.TenantId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Tenant '{target.TenantId}' was not found in the platform registry.");
        return (tenant.HasDedicatedDatabase ? tenant.ConnectionString : registry, tenant.Id);
    }

    /// <summary>
    /// This environment with its own item and system codes, for one dry run: the codes it stages were never
    /// written, so a later run on this environment must not resolve to them.
    /// </summary>
    internal MigrationEnvironment ForDryRun() => new()
    {
        SourceConnectionString = SourceConnectionString, TargetConnectionString = TargetConnectionString, TenantId = TenantId,
        TargetSchema = TargetSchema, LegacySchema = LegacySchema, Lookups = Lookups.WithOwnCodes(),
    };

    public MigrationRunContext CreateContext(
        MigrationProfile profile, Guid runId, IssueCollector issues, StatusMappingRules statusRules,
        SyncScope? syncScope = null, SynchronizationCheckpoint? checkpoint = null) => new()
    {
        RunId = runId,
        Profile = profile,
        SourceConnectionString = SourceConnectionString,
        TargetConnectionString = TargetConnectionString,
        TenantId = TenantId,
        TargetSchema = TargetSchema,
        LegacySchema = LegacySchema,
        Lookups = Lookups,
        Organisations = new OrgResolver(profile.Mappings),
        Issues = issues,
        Dates = new LegacyDateDecoder(profile.Options.FallbackTimeZoneId),
        Statuses = new StatusMapper(statusRules),
        SyncScope = syncScope,
        CheckpointDate = checkpoint?.WatermarkDate ?? checkpoint?.LastSuccessfulUtc,
        CheckpointSourceKey = checkpoint?.LastSourceKey,
    };
}
