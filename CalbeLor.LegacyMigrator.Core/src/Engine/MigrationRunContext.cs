namespace CalbeLor.LegacyMigrator.Core.Engine;

using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

/// <summary>
/// Everything a module needs to run, assembled once by the orchestrator and then
/// read-only. Passing this object — rather than the orchestrator itself — keeps modules
/// testable and keeps cross-module table knowledge out of the modules.
/// </summary>
public sealed class MigrationRunContext
{
    /// <summary>
    /// Mutable per-module state held after assembly; values are stored trimmed and never blank.
    /// </summary>
    private readonly Dictionary<MigrationModule, string> _resumeCursors = new();

    public required Guid RunId { get; init; }

    /// <summary>
    /// Options and MigrationUserId are read through the profile on each access, so they always
    /// reflect it.
    /// </summary>
    public required MigrationProfile Profile { get; init; }

    /// <summary>Source (legacy) connection string.</summary>
    public required string SourceConnectionString { get; init; }

    /// <summary>Target (new) connection string.</summary>
    public required string TargetConnectionString { get; init; }

    /// <summary>Resolved tenant for this run.</summary>
    public required string TenantId { get; init; }

    /// <summary>Target schema introspection.</summary>
    public required SchemaCatalog TargetSchema { get; init; }

    /// <summary>Legacy schema introspection.</summary>
    public required SchemaCatalog LegacySchema { get; init; }

    /// <summary>
    /// Target of PromotePendingCodes: item codes go to ItemCodes and system codes to SystemCodes.
    /// </summary>
    public required LookupCache Lookups { get; init; }

    public required OrgResolver Organisations { get; init; }

    public required IssueCollector Issues { get; init; }

    public required LegacyDateDecoder Dates { get; init; }

    public required StatusMapper Statuses { get; init; }

    /// <summary>Item codes discovered during this run, awaiting promotion.</summary>
    public PendingCodeRegistry PendingItemCodes { get; } = new();

    /// <summary>System codes discovered during this run, awaiting promotion.</summary>
    public PendingCodeRegistry PendingSystemCodes { get; } = new();

    /// <summary>SysId -> the EG code and item code of a system code staged in this run, promoted as an alias with it.</summary>
    public Dictionary<string, (Guid EgCodeId, string ItemCode)> PendingSystemCodeAliases { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Drops buffered pending codes.</summary>
    public void ClearPendingCodes()
    {
        // Discards the buffered codes without promoting them into Lookups.
        PendingItemCodes.Clear();
        PendingSystemCodes.Clear();
        PendingSystemCodeAliases.Clear();
    }

    /// <summary>Folds this run's pending codes into the shared lookup cache.</summary>
    public void PromotePendingCodes()
    {
        // A staged SysId also resolves as an alias of its EG code from now on; one whose system code was
        // rolled back is no longer pending and is dropped.
        foreach (var (sysId, (egCodeId, itemCode)) in PendingSystemCodeAliases)
            if (PendingSystemCodes.TryGet(sysId, out _)) Lookups.ItemCodeAliases.Register(sysId, egCodeId, itemCode);
        PendingSystemCodeAliases.Clear();
        PendingItemCodes.PromoteInto(Lookups.ItemCodes);
        PendingSystemCodes.PromoteInto(Lookups.SystemCodes);
    }

    /// <summary>Whole-migration toggles — convenience over <c>Profile.Options</c>.</summary>
    public MigrationOptions Options => Profile.Options;

    /// <summary>Continuous-synchronization window, or <c>null</c> for a full migration.</summary>
    public SyncScope? SyncScope { get; init; }

    /// <summary>
    /// Set only by the dry-run estimate: the module factory records the buffered values of each
    /// batch's first document here, so the preview cards show field changes.
    /// </summary>
    public TransformLineageSampler? Lineage { get; set; }

    /// <summary>Persisted boundary for incremental source discovery.</summary>
    public DateTimeOffset? CheckpointDate { get; init; }

    /// <summary>Persisted primary-key tie breaker for incremental source discovery.</summary>
    public string? CheckpointSourceKey { get; init; }

    /// <summary>Resume cursor for one module, or <c>null</c> when it starts from the beginning.</summary>
    public string? ResumeCursorFor(MigrationModule module) =>
        _resumeCursors.TryGetValue(module, out string? cursor) && !string.IsNullOrWhiteSpace(cursor) ? cursor : null;

    /// <summary>Records the resume cursor for a module, so an interrupted module continues in place.</summary>
    public void SetResumeCursor(MigrationModule module, string? cursor)
    {
        // A blank or whitespace cursor removes the entry, so the module starts from the beginning;
        // any other value is trimmed first, e.g. "  42 " becomes "42".
        if (string.IsNullOrWhiteSpace(cursor)) _resumeCursors.Remove(module);
        else _resumeCursors[module] = cursor.Trim();
    }

    /// <summary>
    /// Taken from the profile's target settings rather than stored on the context.
    /// </summary>
    public Guid MigrationUserId => Profile.Target.MigrationUserId;

    /// <summary>
    /// Deterministic identifier for a migrated record — reruns produce identical identifiers.
    /// </summary>
    public Guid IdFor(string entity, string sourceKey) =>
        DeterministicGuid.Create(TenantId, entity, sourceKey);
}
