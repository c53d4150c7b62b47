/*
 * Copies the legacy item master into the target configuration tables, one page of item codes at a
 * time. ExtractAsync pages ItmTbl by itemCode, starting after the run's resume cursor. For each
 * page it loads the SystemItems of the same code range in one query and hands each row, with its
 * system items, to Transform through the DocumentBatchMigrator base. Transform checks the key and
 * the company, then writes into the egCodes and systemCodes buffers that CreateBuffers registers.
 * It consults both the target lookups and the run's pending registries, so no item code or sysId
 * is staged twice. ReadRowsAsync is the shared row reader, and SentInvoiceMigrator also uses it.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Validation;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>
/// Migrates the legacy item master: each <c>ItmTbl</c> row becomes one <c>SKitsConfigs.EGCodes</c> row, and the
/// <c>SystemItems</c> rows that share its item code become <c>SKitsConfigs.SystemCodes</c> rows pointing at it.
/// </summary>
/// <remarks>
/// The item code is the source key, the keyset and the resume cursor. Every code written is staged in the run's
/// pending registries, so the invoice modules that run later in the same run resolve it once the batch commits.
/// </remarks>
public sealed class ItemCodeMigrator : DocumentBatchMigrator<LegacyItemCode>
{
    /// <summary>
    /// Entity names handed to context.IdFor together with a row's source key to obtain that row's
    /// id.
    /// </summary>
    private const string EgCodeEntity = "SKitsConfigs.EGCodes";
    private const string SystemCodeEntity = "SKitsConfigs.SystemCodes";

    public override MigrationModule Module => MigrationModule.ItemCodes;

    public override async Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Item codes are master data: no date scope applies, only the organisation filter and the resume cursor.
        var where = " AND itemCode > @after" + OrgExclusionSqlFilter.BuildWhereClause(Module, context.Organisations);
        await using var command = new SqlCommand(SyncScopeSqlFilter.BuildCountSql(Module, where), connection);
        // An absent cursor becomes the empty string, so the filter itemCode > '' counts from the
        // first code. A run resumed at cursor "A100" counts only codes after it, which matches
        // what ExtractAsync reads.
        command.Parameters.Add("@after", System.Data.SqlDbType.NVarChar, 200).Value = context.ResumeCursorFor(Module) ?? string.Empty;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The trimmed code is the source key. SourceCursorOf keeps the untrimmed value because the
    /// cursor is compared in SQL with the raw itemCode column.
    /// </summary>
    protected override string SourceKeyOf(LegacyItemCode document) => document?.ItemCode.Trim() ?? string.Empty;

    protected override string? SourceCursorOf(LegacyItemCode document) => document?.ItemCode;

    protected override bool IsInExcludedOrganisation(MigrationRunContext context, LegacyItemCode document) =>
        context.Organisations.IsExcluded(document.ComId);

    protected override string SourceTableOf(LegacyItemCode document) => "ItmTbl";

    protected override BatchBuffers CreateBuffers(MigrationRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var buffers = new BatchBuffers();
        // The names "egCodes" and "systemCodes" are the keys Transform uses to index the buffers.
        // Each name is bound to the target table that Require takes from the target schema.
        buffers.Register("egCodes", context.TargetSchema.Require("SKitsConfigs", "EGCodes"), context.Issues, Module);
        buffers.Register("systemCodes", context.TargetSchema.Require("SKitsConfigs", "SystemCodes"), context.Issues, Module);
        return buffers;
    }

    /// <summary>
    /// Pages <c>ItmTbl</c> in item-code order and attaches the <c>SystemItems</c> of the page's code range
    /// (<c>@after</c>, last code]. Rows repeating a code already read map to the same EG code.
    /// </summary>
    protected override async IAsyncEnumerable<LegacyItemCode> ExtractAsync(
        MigrationRunContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // A BatchSize of zero or less still gives pages of one row. A positive value is also
        // needed because ReadRowsAsync binds @take only when take is above zero, and the header
        // query uses @take.
        var pageSize = Math.Max(context.Options.BatchSize, 1);
        // Starting after the stored cursor lets a resumed run skip the codes up to it. With no
        // cursor, the empty string starts at the first code.
        var after = context.ResumeCursorFor(Module) ?? string.Empty;
        var headerSql = $"""
            SELECT TOP (@take) *
            FROM   dbo.ItmTbl
            WHERE  itemCode > @after{OrgExclusionSqlFilter.BuildWhereClause(Module, context.Organisations)}
            ORDER BY itemCode;
            """;
        const string SystemItemsSql = """
            SELECT *
            FROM   dbo.SystemItems
            WHERE  ItemCode > @after AND ItemCode <= @last
            ORDER BY ItemCode, SystemItemsCode;
            """;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Passing null for last leaves @last unbound; the header query does not use it.
            var rows = await ReadRowsAsync(connection, headerSql, after, null, pageSize, cancellationToken).ConfigureAwait(false);
            if (rows.Count == 0) yield break;

            // The page's last code, in the query's itemCode order, closes the range for the
            // SystemItems query and becomes the next page's @after.
            var last = LegacyCellValue.AsString(rows[^1].GetValueOrDefault("itemCode"));
            // A take of 0 leaves this query unlimited, so every system item in the range is read
            // at once. The lookup keys are trimmed and case-insensitive, so a system item stored
            // as "ab1 " matches an item code "AB1". The query has no organisation filter, but
            // items whose code has no header on this page are simply never looked up.
            var systemItems = (await ReadRowsAsync(connection, SystemItemsSql, after, last, 0, cancellationToken).ConfigureAwait(false))
                .Select(ToSystemItem)
                .ToLookup(item => item.ItemCode.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                // Rows are yielded lazily. The next page is read only when the consumer asks for
                // the next row after this page.
                yield return ToItemCode(row, systemItems);
            }

            // The cursor moves only after the page is yielded, so the next page starts strictly
            // after the last code read.
            after = last;
        }
    }

    /// <summary>Reads every column of every row into a case-insensitive dictionary; DBNull becomes null.</summary>
    internal static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(
        SqlConnection connection, string sql, string after, string? last, int take, CancellationToken cancellationToken)
    {
        // A zero timeout sets no client-side limit, so the cancellation token is what stops a long
        // query.
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        command.Parameters.Add("@after", System.Data.SqlDbType.NVarChar, 200).Value = after;
        // Parameters are added only when the caller supplies them: @last for range queries and
        // @take for paged queries. SQL text that names a parameter the caller omits fails when
        // executed.
        if (last is not null) command.Parameters.Add("@last", System.Data.SqlDbType.NVarChar, 200).Value = last;
        if (take > 0) command.Parameters.Add("@take", System.Data.SqlDbType.Int).Value = take;

        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Each row is keyed by column name without regard to case, so callers may ask for
            // "ComID" or "comid". A repeated column name keeps the last value read.
            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Reads one cell as text through LegacyCellValue.AsString, looking the column up
    /// case-insensitively.
    /// </summary>
    private static string Str(Dictionary<string, object?> row, string column) => LegacyCellValue.AsString(row.GetValueOrDefault(column));

    /// <summary>
    /// A null SystemItemsCode becomes 0 rather than rejecting the system item.
    /// </summary>
    private static LegacySystemItem ToSystemItem(Dictionary<string, object?> row) => new(
        LegacyCellValue.AsInt32OrNull(row.GetValueOrDefault("SystemItemsCode")) ?? 0,
        Str(row, "ItemCode"),
        Str(row, "codeUsageRequestId"),
        Str(row, "GroupId"),
        Str(row, "Desc_en"),
        Str(row, "Desc_ar"),
        Str(row, "GroupDesc_en"),
        Str(row, "GroupDesc_ar"));

    /// <summary>
    /// A missing ComID becomes 0 and is left for the organisation mapping in Transform to reject.
    /// System items are found by the trimmed code; a code with none gets an empty list, because an
    /// ILookup returns an empty sequence for a missing key. activeFrom and activeTo stay null
    /// unless the cell holds a DateTime.
    /// </summary>
    private static LegacyItemCode ToItemCode(Dictionary<string, object?> row, ILookup<string, LegacySystemItem> systemItems) => new(
        LegacyCellValue.AsInt32OrNull(row.GetValueOrDefault("ComID")) ?? 0,
        Str(row, "codeType"),
        Str(row, "sysItemId"),
        Str(row, "parentCode"),
        Str(row, "itemCode"),
        Str(row, "codeName"),
        Str(row, "codeNameAr"),
        row.GetValueOrDefault("activeFrom") as DateTime?,
        row.GetValueOrDefault("activeTo") as DateTime?,
        Str(row, "description"),
        Str(row, "descriptionAr"),
        Str(row, "requestReason"),
        Str(row, "linkedCode"),
        Str(row, "codeUsageRequestId"),
        LegacyCellValue.AsBoolean(row.GetValueOrDefault("active")),
        Str(row, "unit"),
        systemItems[Str(row, "itemCode").Trim()].ToList());

    /// <summary>
    /// Writes the EG code unless the target or this run already holds it (then only its missing system codes are
    /// added), and returns the EG code id. A blank code or an unmapped company rejects the item.
    /// </summary>
    protected override Guid? Transform(MigrationRunContext context, LegacyItemCode document, BatchBuffers buffers)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(buffers);

        // The code is trimmed here as in SourceKeyOf, so the key, the lookups and the pending
        // registry all use the same form of the code.
        var itemCode = document.ItemCode.Trim();
        if (itemCode.Length == 0)
        {
            context.Issues.Add(new MigrationIssue(Module, "ItmTbl", document.SysItemId, "itemCode", MigrationIssue.Rules.MissingKey,
                "The item has no item code, so it has no natural key to migrate under.", IssueSeverity.Error));
            return null;
        }

        var companyId = context.Organisations.Company(document.ComId);
        if (companyId is null)
        {
            context.Issues.Add(new MigrationIssue(Module, "ItmTbl", itemCode, "ComID", MigrationIssue.Rules.UnmappedOrganisation,
                $"Legacy company {document.ComId} is not mapped to a target company.", IssueSeverity.Error));
            return null;
        }

        // Decoded once and used both as the ActiveFrom column and as the audit stamp.
        var activeFrom = AsLocal(context, document.ActiveFrom);
        // With no usable activeFrom, the audit stamp falls back to the current UTC time.
        var stamp = activeFrom ?? DateTimeOffset.UtcNow;
        // The target lookup is tried first, then the codes staged earlier in this run. Either hit
        // reuses that id and skips the EG code row. An item code repeated in ItmTbl is therefore
        // written once, and its later rows only add system codes.
        if (!context.Lookups.ItemCodes.TryResolve(itemCode, out var egCodeId) && !context.PendingItemCodes.TryGet(itemCode, out egCodeId))
        {
            egCodeId = context.IdFor(EgCodeEntity, itemCode);
            var codes = buffers["egCodes"];
            codes.BeginRow("ItmTbl", itemCode);
            codes.SetGuid("Id", egCodeId);
            codes.SetGuid("CompanyCodeId", companyId);
            codes.SetString("ItemCode", itemCode);
            codes.SetString("CodeType", document.CodeType);
            codes.SetString("SysItemId", document.SysItemId);
            codes.SetString("ParentCode", document.ParentCode);
            codes.SetString("CodeName", document.CodeName);
            codes.SetString("CodeNameAr", document.CodeNameAr);
            codes.SetDate("ActiveFrom", activeFrom);
            codes.SetDate("ActiveTo", AsLocal(context, document.ActiveTo));
            codes.SetString("Description", document.Description);
            codes.SetString("DescriptionAr", document.DescriptionAr);
            codes.SetString("RequestReason", document.RequestReason);
            codes.SetString("LinkedCode", document.LinkedCode);
            codes.SetString("CodeUsageRequestId", document.CodeUsageRequestId);
            codes.SetBool("Active", document.Active);
            codes.SetString("Unit", document.Unit);
            codes.StampAudit(context.TenantId, context.MigrationUserId, stamp);
            codes.FinishRow();
            // Registering the id once the row is finished lets later rows of this run find it
            // through PendingItemCodes instead of staging a second row.
            context.PendingItemCodes.Add(itemCode, egCodeId);
        }

        var systemCodes = buffers["systemCodes"];
        // This loop runs for both new and reused EG codes, so the system codes point at whichever
        // id egCodeId holds by now.
        foreach (var item in document.SystemItems)
        {
            // A sysId already on the target or staged earlier in this run is not written twice.
            if (context.Lookups.SystemCodes.TryResolve(item.SysId, out _) || context.PendingSystemCodes.TryGet(item.SysId, out _)) continue;

            // The row id is derived from item.LedgerKey, while the duplicate check and the
            // registries use item.SysId.
            var systemCodeId = context.IdFor(SystemCodeEntity, item.LedgerKey);
            systemCodes.BeginRow("SystemItems", item.LedgerKey);
            systemCodes.SetGuid("Id", systemCodeId);
            systemCodes.SetGuid("EGCodeId", egCodeId);
            systemCodes.SetString("SysId", item.SysId);
            systemCodes.SetString("ItemCode", itemCode);
            systemCodes.SetInt("SystemItemsCode", item.SystemItemsCode);
            systemCodes.SetString("CodeUsageRequestId", item.CodeUsageRequestId);
            systemCodes.SetString("GroupId", item.GroupId);
            systemCodes.SetString("DescEn", item.DescEn);
            systemCodes.SetString("DescAr", item.DescAr);
            systemCodes.SetString("GroupDescEn", item.GroupDescEn);
            systemCodes.SetString("GroupDescAr", item.GroupDescAr);
            systemCodes.StampAudit(context.TenantId, context.MigrationUserId, stamp);
            systemCodes.FinishRow();
            context.PendingSystemCodes.Add(item.SysId, systemCodeId);
            // Besides the id, the alias registry records the parent EG code id and the item code
            // under the sysId.
            context.PendingSystemCodeAliases[item.SysId] = (egCodeId, itemCode);
        }

        // Returned for both new and reused EG codes; the method returns null only for the two
        // rejections above.
        return egCodeId;
    }

    /// <summary>A legacy date carries no offset: it is local time in the fallback time zone.</summary>
    private static DateTimeOffset? AsLocal(MigrationRunContext context, DateTime? value) =>
        value is DateTime local && context.Dates.DecodeTextDate(local.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) is { HasValue: true } d
            ? d.Value
            : null;
}
