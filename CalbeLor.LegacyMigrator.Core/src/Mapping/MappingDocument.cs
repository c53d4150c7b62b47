using System.Text.Json.Serialization;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Transform;

namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>
/// The deliverable: a single, round-trippable, version-controlled record of every decision the migration
/// makes about the target. Saved as `<name>.json`, with a timestamped copy of each save.
/// </summary>
public sealed class MappingDocument
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to the current version; a loaded document keeps whatever version it was saved with.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string SourceProfileId { get; set; } = "ege-invoicing-to-calbelor";
    public string DisplayName { get; set; } = "Default mappings";
    public string? Author { get; set; }
    /// <summary>
    /// Set when the object is created, so a document built fresh stamps its creation time unless a
    /// stored value is read over it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Source → target GUID mapping for `(int, int)` orgs in the source profile.</summary>
    public OrgMappingSet Organisations { get; set; } = new();

    /// <summary>`Dictionary&lt;sourceColumn, Dictionary&lt;sourceCode, targetCode&gt;&gt;`.</summary>
    /// <remarks>Populated rather than replaced on load, so a loaded document keeps the case-insensitive comparer.</remarks>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, Dictionary<string, string>> CodeTranslations { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Per-field overrides of the column mapper's inferred transform. Key is the <c>TargetColumnKey</c> as it
    /// appears in <c>SKitsConfigs.FieldMap</c> (<c>Table.Column</c>); value is a <c>TransformKind</c> name.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> FieldTransformOverrides { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Source Status code -> target enum value, consumed by <c>tbInvoice/Status→InvoiceStatus</c>.</summary>
    public StatusMappingRules? StatusRules { get; set; }
}
