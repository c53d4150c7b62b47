using CalbeLor.LegacyMigrator.Core.Schema;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>
/// Read-through cache over the target's reference tables, preloaded once before a run so per-row lookups never
/// hit the database. The reference set is small (single-thousands at most); a full preload is cheaper and far
/// more predictable than lazy per-row queries.
/// </summary>
/// <remarks>
/// <para>
/// Lookups match on the stripped code. <c>SKitsConfigs.ActivityTypes</c> etc. hold codes like <c>GOODS SALES</c>
/// in a <c>Code</c> column; the mapping's translate-code step is responsible for handing in the target's value.
/// </para>
/// <para>
/// <see cref="DefaultId"/> is the table's <c>IsDefault = 1</c> row where one exists - used as the fallback when a
/// legacy code matches nothing, mirroring H4's behaviour of defaulting to the seeded default row.
/// </para>
/// </remarks>
public sealed class LookupCache
{
    private LookupCache(
        CodeLookup activityTypes,
        CodeLookup countryCodes,
        CodeLookup currencyCodes,
        CodeLookup unitTypes,
        CodeLookup taxTypes,
        CodeLookup taxSubTypes,
        CodeLookup orderDeliveryModes,
        CodeLookup paymentMethods,
        CodeLookup itemCodes,
        CodeLookup systemCodes,
        IReadOnlyDictionary<Guid, Guid> companyActivityTypes,
        IReadOnlySet<Guid> existingBranchIds,
        IReadOnlyDictionary<Guid, Guid> companyDefaultBranches,
        EgCodeAliasLookup? itemCodeAliases = null)
    {
        // A null alias lookup becomes an empty one, so callers never need a null check.
        ItemCodeAliases = itemCodeAliases ?? EgCodeAliasLookup.Empty;
        CompanyActivityTypes = companyActivityTypes;
        ActivityTypes = activityTypes;
        CountryCodes = countryCodes;
        CurrencyCodes = currencyCodes;
        UnitTypes = unitTypes;
        TaxTypes = taxTypes;
        TaxSubTypes = taxSubTypes;
        OrderDeliveryModes = orderDeliveryModes;
        PaymentMethods = paymentMethods;
        // ItemCodes is EGCodes - the EDI IdCode list (HTCode, PCode, NHCode, CPV...) H4 projects into EGBlocks. Keyed
        // (not list-lookup) because H4's GroupCode column holds two different things: the row's own GroupId UUID, or a
        // category name stamped in at import. Both are useless as foreign keys; (GroupCode+ItemCode) is not, and only
        // EGCodes carries ItemCode. A miss leaves the block's CodeId unset.
        ItemCodes = itemCodes;
        SystemCodes = systemCodes;
        ExistingBranchIds = existingBranchIds;
        CompanyDefaultBranches = companyDefaultBranches;
    }

    /// <summary>
    /// Lookups tolerant of unloaded reference tables, for runs where only branch resolution is wanted - a dry-run
    /// over a partially migrated target, or a preflight. <see cref="LoadAsync"/> still demands the existing
    /// <c>ActivityTypes</c>/<c>CountryCodes</c> column set on every reference table it reads, so it cannot serve that
    /// position until the target has been created.
    /// </summary>
    /// <returns>
    /// A cache that resolves branches from the live <c>Branches</c> set and otherwise returns nothing - which the
    /// column mapper and the import both treat as <i>keep the source value</i>.
    /// </returns>
    public static LookupCache ForBranchResolution(
        IReadOnlySet<Guid> existingBranchIds,
        IReadOnlyDictionary<Guid, Guid> companyDefaultBranches)
    {
        ArgumentNullException.ThrowIfNull(existingBranchIds);
        ArgumentNullException.ThrowIfNull(companyDefaultBranches);

        // Reuses the shared empty lookups, so only the branch sets differ from Empty.
        var empty = Empty;
        return new LookupCache(
            empty.ActivityTypes,
            empty.CountryCodes,
            empty.CurrencyCodes,
            empty.UnitTypes,
            empty.TaxTypes,
            empty.TaxSubTypes,
            empty.OrderDeliveryModes,
            empty.PaymentMethods,
            empty.ItemCodes,
            empty.SystemCodes,
            empty.CompanyActivityTypes,
            existingBranchIds,
            companyDefaultBranches);
    }


    public CodeLookup ActivityTypes { get; }
    public CodeLookup CountryCodes { get; }
    public CodeLookup CurrencyCodes { get; }
    public CodeLookup UnitTypes { get; }
    public CodeLookup TaxTypes { get; }
    public CodeLookup TaxSubTypes { get; }
    public CodeLookup OrderDeliveryModes { get; }
    public CodeLookup PaymentMethods { get; }

    /// <summary>`CalbeLor.SKitsConfigs.EGCodes` - item codes (HS code, PLU, CPV...). A block's <c>CodeId</c> points here.</summary>
    public CodeLookup ItemCodes { get; }

    /// <summary>
    /// <c>SKitsConfigs.SystemCodes</c> - the <c>sysId</c> alias table H4's matching service keys identity on.
    /// Distinct from <see cref="ItemCodes"/> (which is keyed on the surrogate <c>Id</c>): the legacy invoicing table
    /// carries the alias, not the GUID.
    /// </summary>
    public CodeLookup SystemCodes { get; }

    /// <summary>Resolves a legacy alias - a <c>SystemCodes.SysId</c> or an <c>EGCodes.GroupId</c> - to its item.</summary>
    public EgCodeAliasLookup ItemCodeAliases { get; }

    /// <summary>`Companies.Id` -> `CompanyCodes.ActivityTypeId`, the per-company fallback when the code lookup misses.</summary>
    public IReadOnlyDictionary<Guid, Guid> CompanyActivityTypes { get; }

    /// <summary>The set of live `SKitsConfigs.Branches.Id` values, for validating a mapped branch GUID actually exists.</summary>
    public IReadOnlySet<Guid> ExistingBranchIds { get; }

    /// <summary>The `IsDefault = 1` branch per company, for the single-org-remap fallback.</summary>
    public IReadOnlyDictionary<Guid, Guid> CompanyDefaultBranches { get; }

    /// <summary>An empty, fully-detached cache, for database-free unit tests.</summary>
    public static LookupCache CreateForTests(
        IReadOnlySet<Guid> existingBranchIds,
        IReadOnlyDictionary<Guid, Guid> companyDefaultBranches)
    {
        ArgumentNullException.ThrowIfNull(existingBranchIds);
        ArgumentNullException.ThrowIfNull(companyDefaultBranches);

        // One empty lookup serves every table, so all report the name "test" in UnseededTables.
        var empty = new CodeLookup("test",
            new Dictionary<string, Guid>(),
            null);

        // No alias lookup is passed, so ItemCodeAliases falls back to the empty instance.
        return new LookupCache(
            empty, empty, empty, empty, empty, empty, empty, empty, empty, empty,
            new Dictionary<Guid, Guid>(),
            existingBranchIds,
            companyDefaultBranches);
    }

    public Guid? ResolveActivityType(string? legacyActivityCode, Guid? companyId)
    {
        // A code miss falls through to the company's activity type, then the table default; the
        // result is null only when all three are absent.
        if (ActivityTypes.TryResolve(legacyActivityCode, out var id))
        {
            return id;
        }

        // Code-direct miss: fall back to the company's own activity type, then the seeded default.
        if (companyId is Guid c && CompanyActivityTypes.TryGetValue(c, out var companyAt))
        {
            return companyAt;
        }

        return ActivityTypes.DefaultId;
    }

    /// <summary>
    /// Returns the mapped branch id if it still exists on the target; otherwise falls back to the company's
    /// default branch. Returns <c>null</c> only when the company has no branches at all (which should not
    /// happen once the target is set up).
    /// </summary>
    public Guid? ResolveExistingBranch(Guid? mappedBranchId, Guid companyId)
    {
        // Existence is checked against all live branches, not against this company's branches, so
        // a live branch of another company is returned as is.
        if (mappedBranchId is { } b && ExistingBranchIds.Contains(b))
        {
            return b;
        }

        // Returns null only when the company has no live branch loaded.
        return CompanyDefaultBranches.TryGetValue(companyId, out var fallback)
            ? fallback
            : null;
    }

    /// <summary>
    /// Resolves <c>(CompanyId, BranchId)</c> for the pair the new schema's tenancy constraint requires. Returns
    /// <c>null</c> when there is no mapped company or no mapped branch to anchor on - a backlog subscription carries
    /// no branch, so minting a default from the mapped <i>company</i> would hand it a branch that belongs to a
    /// <i>different</i> reseller. An unresolvable single-company source gets the deterministic remap company instead.
    /// </summary>
    public (Guid CompanyId, Guid BranchId)? ResolveOrganisation(Guid? mappedCompanyId, Guid? mappedBranchId)
    {
        // Both ids must be mapped; a missing branch returns null even when the company has
        // branches, so no default branch is picked for a record that carried none.
        if (mappedCompanyId is not { } mappedCompany || mappedBranchId is not { } mappedBranch)
        {
            return null;
        }

        Guid company;
        // CompanyDefaultBranches holds only companies with at least one live branch, so a company
        // with no branches counts as unmapped here.
        if (CompanyDefaultBranches.ContainsKey(mappedCompany))
        {
            company = mappedCompany;
        }
        else if (CompanyDefaultBranches.Count == 1)
        {
            // One reseller in the whole estate: route the user there rather than leave them unscopeable.
            company = CompanyDefaultBranches.Keys.First();
        }
        else
        {
            // Several target companies and no mapping for this one: do not guess which reseller. The gate surfaces
            // the null rather than letting a branch from one company be stamped onto a user of another.
            return null;
        }

        // The mapped branch is kept only if it exists on the target; otherwise the chosen
        // company's default branch is used, which may differ from the mapped one.
        Guid? branch = ResolveExistingBranch(mappedBranch, company);
        return branch is { } b ? (company, b) : null;
    }

    /// <summary>Lookup tables that resolved to nothing, for the preflight report. Logged, not fatal.</summary>
    public IReadOnlyList<string> UnseededTables
    {
        get
        {
            var unseeded = new List<string>();
            // EGCodes and SystemCodes are not listed, so an empty item-code table is not reported
            // here.
            unseeded.AddRange(new[] { ActivityTypes, CountryCodes, CurrencyCodes, UnitTypes, TaxTypes, TaxSubTypes,
                               OrderDeliveryModes, PaymentMethods }
                .Where(l => l.IsEmpty).Select(l => l.TableName));
            return unseeded.AsReadOnly();
        }
    }

    public static async Task<LookupCache> LoadAsync(
        string targetConnectionString,
        SchemaCatalog schema,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(schema);

        await using var conn = new SqlConnection(targetConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        var activity = await LoadOneAsync(conn, schema, "ActivityTypes", "Code", cancellationToken).ConfigureAwait(false);
        var country = await LoadOneAsync(conn, schema, "CountryCodes", "Code", cancellationToken).ConfigureAwait(false);
        var currency = await LoadOneAsync(conn, schema, "CurrencyCodes", "Code", cancellationToken).ConfigureAwait(false);
        var unit = await LoadOneAsync(conn, schema, "UnitTypes", "Code", cancellationToken).ConfigureAwait(false);
        var taxType = await LoadOneAsync(conn, schema, "TaxTypes", "Code", cancellationToken).ConfigureAwait(false);
        var taxSubType = await LoadOneAsync(conn, schema, "TaxSubTypes", "Code", cancellationToken).ConfigureAwait(false);
        var deliveryMode = await LoadOneAsync(conn, schema, "OrderDeliveryModes", "Code", cancellationToken).ConfigureAwait(false);
        var paymentMethod = await LoadOneAsync(conn, schema, "PaymentMethods", "Code", cancellationToken).ConfigureAwait(false);
        // EGCodes is keyed on ItemCode (HS code, PLU, CPV...): a block's CodeId points here. Only an item is projected
        // from the legacy DB - EGBlocks has a single CategoryId shared by HT/LP/CT, which the source Codes table keys
        // together as a category.
        var itemCodes = await LoadOneAsync(conn, schema, "EGCodes", "ItemCode", cancellationToken).ConfigureAwait(false);
        // SystemCodes is keyed on SysId - the alias H4's HTCode service matches on. Without it every
        // field the export says to match on resolves nothing, and the writer falls back to ItemCodes.
        var systemCodes = await LoadOneAsync(conn, schema, "SystemCodes", "SysId", cancellationToken).ConfigureAwait(false);
        // All loads run one after another on a single connection, which is closed once the cache
        // is built; nothing later reads the database.
        var companyActivityTypes = await LoadCompanyActivityTypesAsync(conn, cancellationToken).ConfigureAwait(false);
        var (branchIds, companyBranches) = await LoadBranchesAsync(conn, schema, cancellationToken).ConfigureAwait(false);
        var itemCodeAliases = await LoadItemCodeAliasesAsync(conn, schema, cancellationToken).ConfigureAwait(false);

        return new LookupCache(
            activity, country, currency, unit, taxType, taxSubType, deliveryMode, paymentMethod,
            itemCodes, systemCodes, companyActivityTypes, branchIds, companyBranches, itemCodeAliases);
    }

    /// <summary>Unambiguous legacy alias -> EG Code identity, from both aliasable keys, trimmed at the source.</summary>
    private static async Task<EgCodeAliasLookup> LoadItemCodeAliasesAsync(
        SqlConnection connection, SchemaCatalog schema, CancellationToken cancellationToken)
    {
        // Aliases need EGCodes with ItemCode; without them the lookup stays empty even if
        // SystemCodes is present.
        if (schema.Find("SKitsConfigs", "EGCodes") is not { } egCodes || !egCodes.Has("ItemCode"))
        {
            return EgCodeAliasLookup.Empty;
        }

        var bySysId = new List<(string Alias, Guid EgCodeId, string ItemCode)>();
        // SystemCodes aliases are read only when the alias and link columns both exist; otherwise
        // only GroupId aliases are used.
        if (schema.Find("SKitsConfigs", "SystemCodes") is { } systemCodes && systemCodes.Has("SysId") && systemCodes.Has("EGCodeId"))
        {
            await ReadAliasesAsync(
                connection,
                """
                SELECT s.[SysId], e.[Id], e.[ItemCode]
                FROM   [SKitsConfigs].[SystemCodes] s
                JOIN   [SKitsConfigs].[EGCodes] e ON e.[Id] = s.[EGCodeId] AND e.[Deleted] IS NULL
                WHERE  s.[Deleted] IS NULL AND LEN(s.[SysId]) > 0 AND LEN(e.[ItemCode]) > 0;
                """,
                bySysId,
                cancellationToken).ConfigureAwait(false);
        }

        var byGroup = new List<(string Alias, Guid EgCodeId, string ItemCode)>();
        // Without a GroupId column only SysId aliases are loaded.
        if (egCodes.Has("GroupId"))
        {
            await ReadAliasesAsync(
                connection,
                """
                SELECT [GroupId], [Id], [ItemCode]
                FROM   [SKitsConfigs].[EGCodes]
                WHERE  [Deleted] IS NULL AND LEN([GroupId]) > 0 AND LEN([ItemCode]) > 0;
                """,
                byGroup,
                cancellationToken).ConfigureAwait(false);
        }

        return new EgCodeAliasLookup(bySysId, byGroup);
    }

    private static async Task ReadAliasesAsync(
        SqlConnection connection,
        string sql,
        List<(string Alias, Guid EgCodeId, string ItemCode)> into,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Values are trimmed here and again in EgCodeAliasLookup; LEN in SQL ignores trailing
            // spaces, so a value of only spaces can pass the query and is dropped later as blank.
            into.Add((reader.GetString(0).Trim(), reader.GetGuid(1), reader.GetString(2).Trim()));
        }
    }

    private static async Task<(HashSet<Guid> Ids, Dictionary<Guid, Guid> CompanyDefaults)> LoadBranchesAsync(
        SqlConnection connection,
        SchemaCatalog schema,
        CancellationToken cancellationToken)
    {
        var ids = new HashSet<Guid>();
        var companyDefaults = new Dictionary<Guid, Guid>();

        if (schema.Find("SKitsConfigs", "Branches") is not { } table)
        {
            return (ids, companyDefaults);
        }

        // IsDefault may not exist on very early schemas; treat absence as false.
        var isDefaultExpr = table.Has("IsDefault") ? "[IsDefault]" : "CAST(0 AS bit)";
        var sql = $"""
            SELECT [Id], [CompanyCodeId], {isDefaultExpr}
            FROM   [SKitsConfigs].[Branches]
            WHERE  [Deleted] IS NULL AND [CompanyCodeId] IS NOT NULL;
            """;

        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = reader.GetGuid(0);
            var companyId = reader.GetGuid(1);
            // A NULL IsDefault counts as false.
            var isDefault = !reader.IsDBNull(2) && reader.GetBoolean(2);

            _ = ids.Add(id);

            // The first branch seen for a company becomes its fallback, and any IsDefault row
            // replaces it. With two default rows the later one read wins, since the query has no
            // ORDER BY.
            if (!companyDefaults.TryGetValue(companyId, out _) || isDefault)
            {
                // Empty companies keep one; a default row overrides it.
                companyDefaults[companyId] = id;
            }
        }

        return (ids, companyDefaults);
    }

    private static async Task<Dictionary<Guid, Guid>> LoadCompanyActivityTypesAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<Guid, Guid>();
        const string Sql = """
            SELECT Id, ActivityTypeId
            FROM   SKitsConfigs.CompanyCodes
            WHERE  Deleted IS NULL AND ActivityTypeId IS NOT NULL;
            """;

        await using var command = new SqlCommand(Sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            map[reader.GetGuid(0)] = reader.GetGuid(1);
        }

        return map;
    }

    private static async Task<CodeLookup> LoadOneAsync(
        SqlConnection connection,
        SchemaCatalog schema,
        string table,
        string codeColumn,
        CancellationToken cancellationToken)
    {
        if (schema.Find("SKitsConfigs", table) is not { } tableSchema)
        {
            // A missing table yields an empty lookup named after it, so UnseededTables lists it
            // and resolution falls back instead of failing.
            return new CodeLookup($"SKitsConfigs.{table}", new Dictionary<string, Guid>(), null);
        }

        var isDefaultExpr = tableSchema.Has("IsDefault") ? "[IsDefault]" : "CAST(0 AS bit)";
        var sql = $"""
            SELECT [{codeColumn}], [Id], {isDefaultExpr}
            FROM   [SKitsConfigs].[{table}]
            WHERE  [Deleted] IS NULL AND [{codeColumn}] IS NOT NULL AND LEN([{codeColumn}]) > 0;
            """;

        var byCode = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        Guid? defaultId = null;

        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var code = reader.GetString(0).Trim();
            var id = reader.GetGuid(1);
            // TryAdd keeps the first row read for a code; a later row with the same code
            // (case-insensitive, after trim) is ignored, and which one comes first depends on the
            // unordered query.
            _ = byCode.TryAdd(code, id);
            if (!reader.IsDBNull(2) && reader.GetBoolean(2))
            {
                // Only the first IsDefault row read is kept as the fallback; further default rows
                // are ignored.
                defaultId ??= id;
            }
        }

        return new CodeLookup($"SKitsConfigs.{table}", byCode, defaultId);
    }

    /// <summary>This cache with its own item codes, system codes and aliases, so codes a dry run promotes stay out of this one.</summary>
    internal LookupCache WithOwnCodes() => new(
        ActivityTypes, CountryCodes, CurrencyCodes, UnitTypes, TaxTypes, TaxSubTypes, OrderDeliveryModes, PaymentMethods,
        ItemCodes.Copy(), SystemCodes.Copy(), CompanyActivityTypes, ExistingBranchIds, CompanyDefaultBranches, ItemCodeAliases.Copy());

    /// <summary>An empty cache, for tests and for targets that have not yet been reference-seeded.</summary>
    public static LookupCache Empty { get; } = new(
        new CodeLookup("ActivityTypes", new Dictionary<string, Guid>(), null),
        new CodeLookup("CountryCodes", new Dictionary<string, Guid>(), null),
        new CodeLookup("CurrencyCodes", new Dictionary<string, Guid>(), null),
        new CodeLookup("UnitTypes", new Dictionary<string, Guid>(), null),
        new CodeLookup("TaxTypes", new Dictionary<string, Guid>(), null),
        new CodeLookup("TaxSubTypes", new Dictionary<string, Guid>(), null),
        new CodeLookup("OrderDeliveryModes", new Dictionary<string, Guid>(), null),
        new CodeLookup("PaymentMethods", new Dictionary<string, Guid>(), null),
        new CodeLookup("EGCodes", new Dictionary<string, Guid>(), null),
        new CodeLookup("SystemCodes", new Dictionary<string, Guid>(), null),
        new Dictionary<Guid, Guid>(),
        new HashSet<Guid>(),
        new Dictionary<Guid, Guid>());
}
