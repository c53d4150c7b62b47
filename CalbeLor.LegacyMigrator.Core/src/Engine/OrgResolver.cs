/*
 * Maps legacy company, branch and point-of-sale ids to target GUIDs from a mapping set, and
 * answers whether a record belongs to an excluded organisation. For each scope, the constructor
 * builds a lookup of resolved, non-excluded entries and a set of excluded ids, and nothing in the
 * class changes them afterward. A null or unmapped id resolves to null, and exclusion is checked
 * separately from resolution.
 */
namespace CalbeLor.LegacyMigrator.Core.Engine;

using CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Resolves legacy organisation ids to target ids using explicit mappings.
/// Unresolved ids come back <c>null</c>.
/// </summary>
public sealed class OrgResolver
{
    private readonly Dictionary<int, Guid> _companies;
    private readonly Dictionary<int, Guid> _branches;
    private readonly Dictionary<int, Guid> _pointsOfSale;

    // Organisations excluded from this run.
    private readonly HashSet<int> _excludedCompanies;
    private readonly HashSet<int> _excludedBranches;
    private readonly HashSet<int> _excludedPointsOfSale;

    public OrgResolver(OrgMappingSet mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        _companies = Index(mappings.Companies);
        _branches = Index(mappings.Branches);
        _pointsOfSale = Index(mappings.PointsOfSale);

        // Exclusion ignores IsResolved, so an entry marked excluded joins the set even without a
        // target id, and it never appears in the lookup built above.
        _excludedCompanies = Excluded(mappings.Companies);
        _excludedBranches = Excluded(mappings.Branches);
        _excludedPointsOfSale = Excluded(mappings.PointsOfSale);
    }

    public Guid? Company(int? legacyId) => Resolve(_companies, legacyId);

    public Guid? Branch(int? legacyId) => Resolve(_branches, legacyId);

    public Guid? PointOfSale(int? legacyId) => Resolve(_pointsOfSale, legacyId);

    public IReadOnlyCollection<int> MappedCompanyIds => _companies.Keys;

    /// <summary>True when at least one organisation in any scope has been excluded.</summary>
    public bool HasExclusions =>
        _excludedCompanies.Count > 0 || _excludedBranches.Count > 0 || _excludedPointsOfSale.Count > 0;

    public IReadOnlyCollection<int> ExcludedCompanyIds => _excludedCompanies;
    public IReadOnlyCollection<int> ExcludedBranchIds => _excludedBranches;
    public IReadOnlyCollection<int> ExcludedPointOfSaleIds => _excludedPointsOfSale;

    /// <summary>True when any of a record's organisations has been excluded.</summary>
    public bool IsExcluded(int? companyId, int? branchId = null, int? pointOfSaleId = null) =>
        HasExclusions && (
            Contains(_excludedCompanies, companyId) ||
            Contains(_excludedBranches, branchId) ||
            Contains(_excludedPointsOfSale, pointOfSaleId));

    /// <summary>
    /// A null id never matches, so IsExcluded(null, 7) depends on branch 7 alone.
    /// </summary>
    private static bool Contains(HashSet<int> set, int? legacyId) =>
        legacyId.HasValue && set.Contains(legacyId.Value);

    private static Guid? Resolve(Dictionary<int, Guid> map, int? legacyId) =>
        legacyId.HasValue && map.TryGetValue(legacyId.Value, out Guid id) ? id : null;

    /// <summary>
    /// When several usable entries share a legacy id, the first in enumeration order wins, so
    /// entries (5 → A) and (5 → B) index 5 as A.
    /// </summary>
    private static Dictionary<int, Guid> Index(IEnumerable<OrgMappingEntry> entries) =>
        entries.Where(e => e.IsResolved && !e.Exclude)
               .GroupBy(e => e.LegacyId)
               .ToDictionary(g => g.Key, g => g.First().TargetId);

    private static HashSet<int> Excluded(IEnumerable<OrgMappingEntry> entries) =>
        entries.Where(e => e.Exclude).Select(e => e.LegacyId).ToHashSet();
}
