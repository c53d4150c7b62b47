using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Operator-reviewed mapping from legacy organization units (Company/Branch/POS) to
/// tenant-database organization-unit ids.
/// </summary>
public sealed class OrgMappingSet
{
    /// <summary>
    /// An absent JSON property keeps these empty lists, so readers see an empty set, not null.
    /// </summary>
    public List<OrgMappingEntry> Companies { get; set; } = new();

    public List<OrgMappingEntry> Branches { get; set; } = new();

    public List<OrgMappingEntry> PointsOfSale { get; set; } = new();
}

/// <summary>One candidate legacy org unit and its proposed/approved target.</summary>
public sealed class OrgMappingEntry
{
    /// <summary>
    /// IsResolved and IsSettled look only at TargetId and Exclude, never at this id or the name.
    /// </summary>
    public int LegacyId { get; set; }

    public string LegacyName { get; set; } = string.Empty;

    /// <summary>Target tenant-database id for this unit; empty while unresolved.</summary>
    public Guid TargetId { get; set; }

    /// <summary>Human-readable name of the target (for review screens and reports).</summary>
    public string TargetName { get; set; } = string.Empty;

    /// <summary>
    /// Operator explicitly excluded this legacy unit. Distinct from simply not having a target
    /// yet — see <see cref="IsSettled"/>.
    /// </summary>
    public bool Exclude { get; set; }

    /// <summary>True when a target tenant-database id is assigned.</summary>
    [JsonIgnore]
    public bool IsResolved => TargetId != Guid.Empty;

    /// <summary>
    /// True when the operator has decided about this legacy unit one way or the other —
    /// either excluded it, or assigned a real target.
    /// </summary>
    [JsonIgnore]
    public bool IsSettled => Exclude || IsResolved;
}
