namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>Resolves a matched item's code to its EG Code identity, by either key a legacy record can carry: a
/// <c>SystemCodes.SysId</c> or an <c>EGCodes.GroupId</c>. Load is in
/// <see cref="LookupCache"/>; this class owns the alias resolution.</summary>
/// <remarks>Only an <b>unambiguous</b> alias is resolvable - one key naming exactly one item within its source -
/// because a legacy record carries no item identity: a <c>GroupId</c> shared by two items resolves to nothing rather
/// than to a guess. Where a key is present in both sources, the <c>SysId</c> entry wins. That is the conservative
/// line this resolver holds; a wrong identity is worse than a missing one.</remarks>
public sealed class EgCodeAliasLookup
{
    /// <summary>
    /// A new instance with no aliases, so aliases registered on one empty lookup stay out of every other.
    /// </summary>
    public static EgCodeAliasLookup Empty => new(
        Array.Empty<(string Alias, Guid EgCodeId, string ItemCode)>(),
        Array.Empty<(string Alias, Guid EgCodeId, string ItemCode)>());

    private readonly Dictionary<string, (Guid EgCodeId, string ItemCode)> _byAlias;

    /// <param name="systemCodes"><c>(SysId, EGCodes.Id, ItemCode)</c> from <c>SystemCodes</c>.</param>
    /// <param name="egCodeGroups"><c>(GroupId, EGCodes.Id, ItemCode)</c> from <c>EGCodes</c>.</param>
    public EgCodeAliasLookup(
        IEnumerable<(string Alias, Guid EgCodeId, string ItemCode)> systemCodes,
        IEnumerable<(string Alias, Guid EgCodeId, string ItemCode)> egCodeGroups)
    {
        ArgumentNullException.ThrowIfNull(systemCodes);
        ArgumentNullException.ThrowIfNull(egCodeGroups);

        // The SysId table is the authority on a collision - it is a dedicated alias table, where GroupId is
        // a grouping convention - so it is loaded first and a GroupId that names the same key is dropped.
        _byAlias = Unambiguous(systemCodes);

        // A GroupId key already taken by a SysId entry is dropped, even when it names a different
        // item; a SysId entry is never replaced.
        foreach (var (alias, (egCodeId, itemCode)) in Unambiguous(egCodeGroups))
        {
            _ = _byAlias.TryAdd(alias, (egCodeId, itemCode));
        }
    }

    /// <summary>Makes a system code written during the run resolve by its SysId; it replaces any entry of that key.</summary>
    public void Register(string sysId, Guid egCodeId, string itemCode)
    {
        if (!string.IsNullOrWhiteSpace(sysId) && !string.IsNullOrWhiteSpace(itemCode)) _byAlias[sysId.Trim()] = (egCodeId, itemCode.Trim());
    }

    /// <summary>A separate lookup holding the same aliases; aliases registered on either stay out of the other.</summary>
    internal EgCodeAliasLookup Copy() => new(_byAlias.Select(a => (a.Key, a.Value.EgCodeId, a.Value.ItemCode)), []);

    /// <summary>The number of resolvable aliases.</summary>
    public int Count => _byAlias.Count;

    /// <summary>
    /// Resolves an alias to its EG Code identity. Returns <see langword="false"/> for a blank key or one seen on
    /// more than one distinct EG Code.
    /// </summary>
    public bool TryResolve(string alias, out Guid egCodeId, out string itemCode)
    {
        // Keys are stored trimmed and case-insensitive, so " ab12 " and "AB12" resolve to the same
        // entry; a null or whitespace alias never reaches the dictionary.
        if (!string.IsNullOrWhiteSpace(alias) && _byAlias.TryGetValue(alias.Trim(), out (Guid EgCodeId, string ItemCode) hit))
        {
            (egCodeId, itemCode) = hit;
            return true;
        }

        // Both outputs are reset on a miss so a caller that ignores the return value sees
        // Guid.Empty and an empty string rather than stale data.
        egCodeId = Guid.Empty;
        itemCode = string.Empty;
        return false;
    }

    /// <summary>Keeps only keys that name exactly one item, trimmed at the source so no query has to.</summary>
    private static Dictionary<string, (Guid EgCodeId, string ItemCode)> Unambiguous(
        IEnumerable<(string Alias, Guid EgCodeId, string ItemCode)> rows) =>
        rows.Where(r => !string.IsNullOrWhiteSpace(r.Alias) && !string.IsNullOrWhiteSpace(r.ItemCode))
            .GroupBy(r => r.Alias.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(r => r.EgCodeId).Distinct().Count() == 1)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => (r.EgCodeId, ItemCode: r.ItemCode.Trim())).First(),
                StringComparer.OrdinalIgnoreCase);
}
