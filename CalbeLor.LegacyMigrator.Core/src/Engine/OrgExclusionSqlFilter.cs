using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Translates an <see cref="OrgResolver"/>'s system-user exclusions into a SQL
/// <c>WHERE</c> predicate for a source SELECT.
/// </summary>
/// <remarks>
/// <para>
/// Only <c>ComID</c>/<c>BrnID</c>/<c>PosID</c> on the document header are filtered.
/// </para>
/// <para>
/// The predicate uses <c>IS NULL OR … NOT IN (…)</c>, so a header with a NULL company,
/// branch or point of sale is kept (unknown is not a system user). An empty exclusion set
/// returns "" (identity).
/// </para>
/// </remarks>
public static class OrgExclusionSqlFilter
{
    /// <summary>Builds a filter for <paramref name="module"/>'s driving header query.</summary>
    /// <param name="module">The module whose header is being selected.</param>
    /// <param name="organisations">The resolver holding the system-user exclusion sets.</param>
    /// <param name="alias">
    /// Optional table alias, without the dot (e.g. <c>h</c> for <c>FROM SysRcp h</c>). Null
    /// or whitespace emits unqualified columns. Qualify with an alias on an aliased query,
    /// where an unqualified column could be ambiguous.
    /// </param>
    public static string BuildWhereClause(
        MigrationModule module,
        OrgResolver organisations,
        string? alias = null)
    {
        ArgumentNullException.ThrowIfNull(organisations);
        if (!organisations.HasExclusions)
        {
            return string.Empty;
        }

        // With alias "h" the columns become "h.ComID", "h.BrnID" and "h.PosID"; a null or blank
        // alias leaves them bare.
        var qualifier = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias + ".";
        var sb = new System.Text.StringBuilder();
        Append(sb, qualifier + "ComID", organisations.ExcludedCompanyIds);

        // Branch and point of sale are company-scoped, so they only mean anything on the
        // modules whose headers carry them. ReceivedInvoices has neither, so its filter is
        // ComID alone.
        if (module is MigrationModule.SentInvoices or MigrationModule.Receipts)
        {
            Append(sb, qualifier + "BrnID", organisations.ExcludedBranchIds);
        }

        if (module is MigrationModule.Receipts)
        {
            Append(sb, qualifier + "PosID", organisations.ExcludedPointOfSaleIds);
        }

        return sb.ToString();
    }

    private static void Append(System.Text.StringBuilder sb, string column, IReadOnlyCollection<int> ids)
    {
        // An empty set adds nothing, so no clause ends up with an empty "NOT IN ()" list, which
        // SQL Server rejects.
        if (ids.Count == 0)
        {
            return;
        }

        // Every clause starts with " AND", so the result must follow an existing WHERE condition.
        // Excluded companies {7, 3} give " AND (ComID IS NULL OR ComID NOT IN (3, 7))". Sorting
        // makes the same set always give the same text, and the invariant culture keeps the digits
        // plain.
        sb.Append(" AND (").Append(column).Append(" IS NULL OR ").Append(column).Append(" NOT IN (")
            .AppendJoin(", ", ids.OrderBy(i => i).Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .Append("))");
    }
}
