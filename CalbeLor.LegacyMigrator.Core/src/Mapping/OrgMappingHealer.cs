using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>
/// Repairs mapping entries whose saved target <see cref="OrgMappingEntry.TargetId"/> no
/// longer exists on the target side by re-matching them against the freshly introspected
/// inventory by name. A well-formed document already pointing at real target ids is left
/// untouched. Leaves true orphans (names that genuinely do not exist on the target)
/// unmapped.
/// </summary>
public static class OrgMappingHealer
{
    /// <summary>
    /// Re-resolves mapping entry targets against the freshly introspected inventory.
    /// </summary>
    /// <param name="mappings">The just-loaded mapping document's organisation mappings; entries are updated in place.</param>
    /// <param name="companies">Companies introspected from the target.</param>
    /// <param name="branches">Branches introspected from the target.</param>
    /// <param name="pointsOfSale">Points of sale introspected from the target.</param>
    /// <returns>The number of entries retargeted.</returns>
    public static int Heal(
        OrgMappingSet mappings,
        IReadOnlyList<TargetOrgRow> companies,
        IReadOnlyList<TargetOrgRow> branches,
        IReadOnlyList<TargetOrgRow> pointsOfSale)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        ArgumentNullException.ThrowIfNull(companies);
        ArgumentNullException.ThrowIfNull(branches);
        ArgumentNullException.ThrowIfNull(pointsOfSale);

        var healed = 0;
        var validCompanyIds = companies.Select(c => c.Id).ToHashSet();
        var validBranchIds = branches.Select(b => b.Id).ToHashSet();
        var validPosIds = pointsOfSale.Select(p => p.Id).ToHashSet();

        // Only an unambiguous one-to-one included mapping and a single-row target degree
        // justify adopting the sole candidate outright; otherwise a blank/unknown name
        // stays an orphan.
        var companyOneToOne = CountIncluded(mappings.Companies) == 1;
        var branchOneToOne = CountIncluded(mappings.Branches) == 1;
        var posOneToOne = CountIncluded(mappings.PointsOfSale) == 1;

        foreach (var c in mappings.Companies)
        {
            // Excluded entries and entries whose saved id still exists on the target are left as
            // they are; only empty or stale ids are re-matched.
            if (c.Exclude || (c.TargetId != Guid.Empty && validCompanyIds.Contains(c.TargetId)))
                continue;

            // Adopting the only target company without a name match requires exactly one included
            // company mapping and exactly one target company.
            var resolved = Match(c, companies) ?? (companyOneToOne && companies.Count == 1 ? companies[0] : null);
            if (resolved is null)
                continue;

            c.TargetId = resolved.Id;
            c.TargetName = resolved.Name;
            healed++;
        }

        // This set is built after the company pass so that healed ids count. Companies must
        // therefore be healed before branches, and branches before points of sale.
        var preferredCompanyIds = mappings.Companies
            .Where(c => !c.Exclude && c.TargetId != Guid.Empty)
            .Select(c => c.TargetId)
            .ToHashSet();

        foreach (var b in mappings.Branches)
        {
            if (b.Exclude || (b.TargetId != Guid.Empty && validBranchIds.Contains(b.TargetId)))
                continue;

            // Branch candidates are narrowed to children of the mapped companies. With no mapped
            // company, or no branch under them, every branch is a candidate.
            var branchScope = preferredCompanyIds.Count > 0
                ? branches.Where(x => x.ParentId.HasValue && preferredCompanyIds.Contains(x.ParentId.Value)).ToList()
                : branches;
            if (branchScope.Count == 0)
                branchScope = branches;

            var resolved = Match(b, branchScope) ?? (branchOneToOne && branchScope.Count == 1 ? branchScope[0] : null);
            if (resolved is null)
                continue;

            b.TargetId = resolved.Id;
            b.TargetName = resolved.Name;
            healed++;
        }

        var preferredBranchIds = mappings.Branches
            .Where(b => !b.Exclude && b.TargetId != Guid.Empty)
            .Select(b => b.TargetId)
            .ToHashSet();

        foreach (var p in mappings.PointsOfSale)
        {
            if (p.Exclude || (p.TargetId != Guid.Empty && validPosIds.Contains(p.TargetId)))
                continue;

            // Points of sale are scoped to the mapped branches, the same way branches are scoped
            // to companies.
            var posScope = preferredBranchIds.Count > 0
                ? pointsOfSale.Where(x => x.ParentId.HasValue && preferredBranchIds.Contains(x.ParentId.Value)).ToList()
                : pointsOfSale;
            if (posScope.Count == 0)
                posScope = pointsOfSale;

            var resolved = Match(p, posScope) ?? (posOneToOne && posScope.Count == 1 ? posScope[0] : null);
            if (resolved is null)
                continue;

            p.TargetId = resolved.Id;
            p.TargetName = resolved.Name;
            healed++;
        }

        return healed;
    }

    private static int CountIncluded(IEnumerable<OrgMappingEntry> entries) => entries.Count(e => !e.Exclude);

    /// <summary>
    /// Target name is tried before legacy name; both compare trimmed and case-insensitively, and a
    /// name counts only when exactly one candidate carries it. For example, candidates "North" and
    /// " north" make a target name of "North" ambiguous, so the legacy name is tried next.
    /// </summary>
    private static TargetOrgRow? Match(OrgMappingEntry entry, IReadOnlyList<TargetOrgRow> candidates)
    {
        if (candidates.Count == 0)
            return null;

        if (!string.IsNullOrWhiteSpace(entry.TargetName))
        {
            var byTargetName = candidates
                .Where(c => string.Equals(c.Name.Trim(), entry.TargetName.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (byTargetName.Count == 1)
                return byTargetName[0];
        }

        if (!string.IsNullOrWhiteSpace(entry.LegacyName))
        {
            var byLegacyName = candidates
                .Where(c => string.Equals(c.Name.Trim(), entry.LegacyName.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (byLegacyName.Count == 1)
                return byLegacyName[0];
        }

        return null;
    }
}
