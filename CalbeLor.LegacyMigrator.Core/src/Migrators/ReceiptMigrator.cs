/*
 * Reads legacy receipts from the source database and turns each one into buffered rows for the
 * target receipt tables. ExtractAsync pages through SysRcp headers in ascending SysRcpID order.
 * For each page it fills the headers' Lines, Taxes, LineTaxes and Errors lists from the child
 * tables, using the page's ID range, and only then yields the receipts. Transform checks a
 * receipt's number, organisation, issue date and reference lookups, returning null after recording
 * an issue if any check fails. It then writes the header, lines, header taxes, line taxes and
 * errors into the buffers that CreateBuffers registered under fixed names. WriteLines must run
 * before WriteLineTaxes, because it builds the map from source line id to target line GUID that
 * line taxes link to.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>
/// Migrates legacy receipts: <c>SysRcp</c> (header) with its lines (<c>SysRcpTrn</c>), header taxes
/// (<c>SysRcpTax</c>), line taxes (<c>SysRcpTrnTax</c>) and per-receipt errors (<c>SysRcpErrors</c>).
/// </summary>
/// <remarks>
/// The receipt number is the source key of each document and the natural key for deterministic GUIDs.
/// Children are not loaded wholesale: the header page fixes a <c>SysRcpID</c> range, and the children
/// for exactly that range are then fetched in one round trip per child table per page.
/// </remarks>
public sealed class ReceiptMigrator : DocumentBatchMigrator<LegacyReceipt>
{
    /// <summary>
    /// Entity names passed to context.IdFor together with a source key, so each target table gets
    /// its own id space even when two keys have the same text.
    /// </summary>
    private const string ReceiptEntity = "EReceipts.Receipts";
    private const string LineEntity = "EReceipts.ReceiptTransactions";
    private const string HeaderTaxEntity = "EReceipts.ReceiptTaxs";
    private const string LineTaxEntity = "EReceipts.ReceiptTransactionTaxs";
    private const string ErrorEntity = "EReceipts.ReceiptErrors";

    /// <summary>
    /// Holds the five lookup GUIDs the header needs. ResolveReferences returns all five together or
    /// null, so WriteHeader never sees a partly resolved set.
    /// </summary>
    private readonly record struct ReceiptReferences(
        Guid ActivityTypeId,
        Guid CountryCodeId,
        Guid CurrencyCodeId,
        Guid DeliveryModeId,
        Guid PaymentMethodId);

    public override MigrationModule Module => MigrationModule.Receipts;

    public override async Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The count uses its own connection, separate from the one ExtractAsync keeps open while
        // it pages.
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // All three filters are applied here. The receipt-date window, the organisation exclusions and
        // the resume cursor all feed the count, so progress figures describe the same filtered scope
        // the extractor reads — not the whole table.
        var where = ScopeDateWhereClause(context);
        where += OrgExclusionSqlFilter.BuildWhereClause(MigrationModule.Receipts, context.Organisations);
        where += ResumeCursorWhereClause(context, "SysRcpID", header: true);
        // The fragments above are appended in order, so each must be empty or begin with its own
        // connective to form valid SQL.
        var sql = SyncScopeSqlFilter.BuildCountSql(MigrationModule.Receipts, where);
        await using var command = new SqlCommand(sql, connection);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Converts whatever numeric type the scalar query returns into a long, using the invariant
        // culture.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null document or a null receipt number gives an empty key rather than null.
    /// </summary>
    protected override string SourceKeyOf(LegacyReceipt document) => document?.ReceiptNumber ?? string.Empty;

    /// <summary>
    /// The cursor is the SysRcpID as an invariant-culture string. It is the same column named in
    /// ResumeCursorWhereClause and used for keyset paging in ExtractAsync, so the count, the resume
    /// point and the extraction order all agree.
    /// </summary>
    protected override string? SourceCursorOf(LegacyReceipt document) =>
        document?.SysRcpId.ToString(CultureInfo.InvariantCulture);

    protected override bool IsInExcludedOrganisation(MigrationRunContext context, LegacyReceipt document) =>
        // Dropping the receipt cascades to its lines, taxes and errors (children key off the same receipt),
        // so the whole receipt is either migrated or cleanly skipped — never half-migrated.
        context.Organisations.IsExcluded(document.IntOrNull("ComID"), document.IntOrNull("BrnID"), document.IntOrNull("PosID"));

    /// <summary>
    /// Every receipt comes from the SysRcp header table, whatever its children contain.
    /// </summary>
    protected override string SourceTableOf(LegacyReceipt document) => "SysRcp";

    /// <summary>
    /// The names registered here are the keys that the Write methods later look up with
    /// buffers["..."]. Renaming a buffer on one side only would break that lookup. egCodes targets
    /// SKitsConfigs.EGCodes and is handed to ItemCodeResolver while lines are written.
    /// </summary>
    protected override BatchBuffers CreateBuffers(MigrationRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var buffers = new BatchBuffers();
        buffers.Register("egCodes", context.TargetSchema.Require("SKitsConfigs", "EGCodes"), context.Issues, Module);
        buffers.Register("receipts", context.TargetSchema.Require("EReceipts", "Receipts"), context.Issues, Module);
        buffers.Register("lines", context.TargetSchema.Require("EReceipts", "ReceiptTransactions"), context.Issues, Module);
        buffers.Register("headerTaxes", context.TargetSchema.Require("EReceipts", "ReceiptTaxs"), context.Issues, Module);
        buffers.Register("lineTaxes", context.TargetSchema.Require("EReceipts", "ReceiptTransactionTaxs"), context.Issues, Module);
        buffers.Register("errors", context.TargetSchema.Require("EReceipts", "ReceiptErrors"), context.Issues, Module);
        return buffers;
    }

    /// <summary>
    /// Keyset paging: each page asks for up to pageSize headers with SysRcpID greater than the last
    /// ID of the previous page. The loop ends at the first empty page. One connection stays open
    /// for the whole enumeration, including while receipts are being yielded to the caller.
    /// </summary>
    protected override async IAsyncEnumerable<LegacyReceipt> ExtractAsync(
        MigrationRunContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // A BatchSize of zero or less becomes 1. Without this, TOP (0) would return an empty first
        // page, and the loop would end before reading anything.
        var pageSize = Math.Max(context.Options.BatchSize, 1);
        // Paging starts after the resume point, so the resume filter is already carried by afterId
        // and is not added to the header query again.
        var afterId = ResumeAfterIntId(context);

        while (true)
        {
            // Cancellation is checked once per page, before the next header query is sent.
            cancellationToken.ThrowIfCancellationRequested();

            var headers = await ReadHeaderPageAsync(connection, afterId, pageSize, context, cancellationToken).ConfigureAwait(false);
            if (headers.Count == 0)
            {
                yield break;
            }

            // SysRcpID is unique, so ToDictionary cannot meet a duplicate key. Lines and header
            // taxes carry SysRcpID and are matched through this map.
            var byId = headers.ToDictionary(receipt => receipt.SysRcpId);
            // Line taxes and errors are matched by receipt number text, so they need a second map
            // with ordinal, case-sensitive keys.
            var byNumber = new Dictionary<string, LegacyReceipt>(StringComparer.Ordinal);
            foreach (var receipt in headers)
            {
                // If two headers in one page share a receipt number, only the first one, which has
                // the lower SysRcpID, receives the line taxes and errors keyed by that number.
                byNumber.TryAdd(receipt.ReceiptNumber, receipt);
            }

            // Headers come back ordered by SysRcpID, so the last one has the highest ID. The child
            // queries use the half-open range (afterId, lastId].
            var lastId = headers[^1].SysRcpId;
            // The four loads run one after another on the shared connection. Each loader disposes
            // its reader when it returns, so the next command can run.
            await LoadLinesAsync(connection, byId, afterId, lastId, cancellationToken).ConfigureAwait(false);
            await LoadHeaderTaxesAsync(connection, byId, afterId, lastId, cancellationToken).ConfigureAwait(false);
            await LoadLineTaxesAsync(connection, byNumber, afterId, lastId, cancellationToken).ConfigureAwait(false);
            await LoadErrorsAsync(connection, byNumber, afterId, lastId, cancellationToken).ConfigureAwait(false);

            // Receipts are yielded only after all four child tables are loaded, so Transform
            // always sees a receipt with its children attached.
            foreach (var receipt in headers)
            {
                yield return receipt;
            }

            // Moving afterId to the highest ID read means the next page starts strictly after this
            // one, and no header is returned twice.
            afterId = lastId;
        }
    }

    // -------------------------------------------------------------------------------------------
    // Source access. The full header row is kept as a dictionary because output-mapping
    // transforms read from the hydrated source record.
    // -------------------------------------------------------------------------------------------

    private async Task<List<LegacyReceipt>> ReadHeaderPageAsync(
        SqlConnection connection,
        int afterId,
        int pageSize,
        MigrationRunContext context,
        CancellationToken cancellationToken)
    {
        // The date and organisation filters are applied to the header page, so excluded headers
        // never reach byId or byNumber. Any child rows of those headers that fall inside the ID
        // range are dropped by the lookups.
        var scopeFilter = ScopeDateWhereClause(context) + OrgExclusionSqlFilter.BuildWhereClause(MigrationModule.Receipts, context.Organisations);

        // ORDER BY SysRcpID makes TOP deterministic, since SysRcpID is the primary key and therefore
        // unique. This bounds a page to pageSize instead of materialising the whole filtered set.
        const string core = """
                            SELECT TOP (@take) *
                            FROM   dbo.SysRcp
                            WHERE  SysRcpID > @after {0}
                            ORDER BY SysRcpID;
                            """;

        // Only the filter text is formatted into the SQL. The page size and the lower bound are
        // sent as typed parameters.
        var sql = string.Format(CultureInfo.InvariantCulture, core, scopeFilter);

        await using var command = new SqlCommand(sql, connection);
        // A CommandTimeout of 0 means ADO.NET waits without a time limit for the page query.
        command.CommandTimeout = 0;

        command.Parameters.Add("@take", System.Data.SqlDbType.Int).Value = pageSize;
        command.Parameters.Add("@after", System.Data.SqlDbType.Int).Value = afterId;

        // The list is pre-sized to pageSize, which is the most rows TOP can return.
        var page = new List<LegacyReceipt>(pageSize);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column names are stored case-insensitively, so later reads such as
            // Str("receiptNumber") or IntOrNull("ComID") do not depend on the source column
            // casing.
            var header = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                // Database nulls are stored as null, so no DBNull values reach the transforms that
                // read this dictionary.
                header[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
            }

            // A missing or null receiptNumber column becomes an empty string. Transform then
            // rejects that receipt under MissingKey and identifies it by SysRcpId.
            page.Add(new LegacyReceipt
            {
                Header = header,
                SysRcpId = Convert.ToInt32(header["SysRcpID"], CultureInfo.InvariantCulture),
                ReceiptNumber = header.TryGetValue("receiptNumber", out var number) ? number?.ToString() ?? string.Empty : string.Empty
            });
        }

        return page;
    }

    /// <summary>
    /// Attaches each SysRcpTrn row to its header through byId. ISNULL turns null text columns into
    /// empty strings in SQL. The ORDER BY keeps each receipt's Lines list in source line-id order.
    /// </summary>
    private static async Task LoadLinesAsync(
        SqlConnection connection,
        Dictionary<int, LegacyReceipt> byId,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        // Bounded by the page's SysRcpID range rather than by receipt number; rows whose header is
        // not in this page are skipped by the lookup.
        await using var command = BuildRangeCommand(connection, """
            SELECT  SysRcpTrnID, SysRcpID, ISNULL(receiptNumber, '') AS receiptNumber,
                    ISNULL(receiptNumberLines, '') AS receiptNumberLines, internalCode,
                    ISNULL(description, '') AS description, ISNULL(itemType, '') AS itemType,
                    ISNULL(itemCode, '') AS itemCode, ISNULL(unitType, '') AS unitType,
                    quantity, unitPrice, netSale, totalSale, total,
                    commercialDiscount, itemDiscount, valueDifference, taxableItems
            FROM    dbo.SysRcpTrn
            WHERE   SysRcpID > @after AND SysRcpID <= @last
            ORDER BY SysRcpID, SysRcpTrnID;
            """, afterId, lastId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A line whose SysRcpID is null, or points outside this page's headers, fails the
            // check below and is not attached.
            var sysRcpId = SqlReaderExtensions.IntOrNull(reader, "SysRcpID");
            if (sysRcpId is not null && byId.TryGetValue(sysRcpId.Value, out var receipt))
            {
                // A null SysRcpTrnID is stored as 0. WriteLines uses that value both in the line
                // key and as the lineIds key.
                receipt.Lines.Add(new SysRcpLine
                {
                    SysRcpTrnId = SqlReaderExtensions.IntOrNull(reader, "SysRcpTrnID") ?? 0,
                    ReceiptNumber = SqlReaderExtensions.Str(reader, "receiptNumber"),
                    ReceiptNumberLines = SqlReaderExtensions.Str(reader, "receiptNumberLines"),
                    InternalCode = SqlReaderExtensions.Str(reader, "internalCode"),
                    Description = SqlReaderExtensions.Str(reader, "description"),
                    ItemType = SqlReaderExtensions.Str(reader, "itemType"),
                    ItemCode = SqlReaderExtensions.Str(reader, "itemCode"),
                    UnitType = SqlReaderExtensions.Str(reader, "unitType"),
                    Quantity = SqlReaderExtensions.Dec(reader, "quantity"),
                    UnitPrice = SqlReaderExtensions.Dec(reader, "unitPrice"),
                    NetSale = SqlReaderExtensions.Dec(reader, "netSale"),
                    TotalSale = SqlReaderExtensions.Dec(reader, "totalSale"),
                    Total = SqlReaderExtensions.Dec(reader, "total"),
                    CommercialDiscount = SqlReaderExtensions.Dec(reader, "commercialDiscount"),
                    ItemDiscount = SqlReaderExtensions.Dec(reader, "itemDiscount"),
                    ValueDifference = SqlReaderExtensions.Dec(reader, "valueDifference"),
                    TaxableItems = SqlReaderExtensions.Dec(reader, "taxableItems")
                });
            }
        }
    }

    /// <summary>
    /// Header taxes are read by the same SysRcpID range as lines and matched through byId. Text
    /// columns are defaulted to empty strings in SQL.
    /// </summary>
    private static async Task LoadHeaderTaxesAsync(
        SqlConnection connection,
        Dictionary<int, LegacyReceipt> byId,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        // Desc_en and Desc_ar are aliased to descEn and descAr, and those aliases are the names
        // the reader uses below.
        await using var command = BuildRangeCommand(connection, """
            SELECT  SysRcpID, ISNULL(receiptNumber, '') AS receiptNumber, ISNULL(taxType, '') AS taxType,
                    amount, ISNULL(Desc_en, '') AS descEn, ISNULL(Desc_ar, '') AS descAr
            FROM    dbo.SysRcpTax
            WHERE   SysRcpID > @after AND SysRcpID <= @last;
            """, afterId, lastId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var sysRcpId = SqlReaderExtensions.IntOrNull(reader, "SysRcpID");
            if (sysRcpId is not null && byId.TryGetValue(sysRcpId.Value, out var receipt))
            {
                receipt.Taxes.Add(new LegacyHeaderTax(
                    SqlReaderExtensions.Str(reader, "receiptNumber"),
                    SqlReaderExtensions.Str(reader, "taxType"),
                    SqlReaderExtensions.Dec(reader, "amount"),
                    SqlReaderExtensions.Str(reader, "descEn"),
                    SqlReaderExtensions.Str(reader, "descAr")));
            }
        }
    }

    /// <summary>
    /// SysRcpTrnTax is bounded through its parent line. EXISTS keeps only tax rows whose SysRcpTrn
    /// line has a SysRcpID in (afterId, lastId]. The row is then grouped by its own receiptNumber
    /// text instead of the line's header.
    /// </summary>
    private static async Task LoadLineTaxesAsync(
        SqlConnection connection,
        Dictionary<string, LegacyReceipt> byNumber,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        await using var command = BuildRangeCommand(connection, """
            SELECT  x.SysRcpTrnID, ISNULL(x.receiptNumber, '') AS receiptNumber,
                    ISNULL(x.receiptNumberLines, '') AS receiptNumberLines,
                    ISNULL(x.internalCode, '') AS internalCode, ISNULL(x.taxType, '') AS taxType,
                    ISNULL(x.subType, '') AS subType, x.amount, x.rate,
                    ISNULL(x.Desc_en, '') AS descEn, ISNULL(x.Desc_ar, '') AS descAr
            FROM    dbo.SysRcpTrnTax AS x
            WHERE   EXISTS (SELECT 1 FROM dbo.SysRcpTrn AS t
                            WHERE t.SysRcpTrnID = x.SysRcpTrnID
                              AND t.SysRcpID > @after AND t.SysRcpID <= @last);
            """, afterId, lastId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var number = SqlReaderExtensions.Str(reader, "receiptNumber");
            // A tax row whose receiptNumber is not a header in this page is ignored. That includes
            // an empty number produced by ISNULL.
            if (byNumber.TryGetValue(number, out var receipt))
            {
                // The tax keeps its SysRcpTrnID, which may be null. WriteLineTaxes uses that id to
                // link the tax to a migrated line, or drops the tax as an orphan.
                receipt.LineTaxes.Add(new SysRcpLineTax(
                    SqlReaderExtensions.IntOrNull(reader, "SysRcpTrnID"),
                    number,
                    SqlReaderExtensions.Str(reader, "receiptNumberLines"),
                    SqlReaderExtensions.Str(reader, "internalCode"),
                    SqlReaderExtensions.Str(reader, "taxType"),
                    SqlReaderExtensions.Str(reader, "subType"),
                    SqlReaderExtensions.Dec(reader, "amount"),
                    SqlReaderExtensions.Dec(reader, "rate"),
                    SqlReaderExtensions.Str(reader, "descEn"),
                    SqlReaderExtensions.Str(reader, "descAr")));
            }
        }
    }

    /// <summary>
    /// SysRcpErrors rows carry only a receipt number, so the range is applied by matching that
    /// number to a SysRcp header whose ID falls in (afterId, lastId].
    /// </summary>
    private static async Task LoadErrorsAsync(
        SqlConnection connection,
        Dictionary<string, LegacyReceipt> byNumber,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        // e.receiptNumber is not wrapped in ISNULL, so a null number reads back through Str and
        // matches no header in byNumber.
        await using var command = BuildRangeCommand(connection, """
            SELECT  e.receiptNumber, ISNULL(e.uuid, '') AS uuid, ISNULL(e.K, '') AS K, ISNULL(e.V, '') AS V
            FROM    dbo.SysRcpErrors AS e
            WHERE   EXISTS (SELECT 1 FROM dbo.SysRcp AS r
                            WHERE r.receiptNumber = e.receiptNumber
                              AND r.SysRcpID > @after AND r.SysRcpID <= @last);
            """, afterId, lastId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var number = SqlReaderExtensions.Str(reader, "receiptNumber");
            if (byNumber.TryGetValue(number, out var receipt))
            {
                receipt.Errors.Add(new LegacyDocumentError(
                    number,
                    SqlReaderExtensions.Str(reader, "uuid"),
                    SqlReaderExtensions.Str(reader, "K"),
                    SqlReaderExtensions.Str(reader, "V")));
            }
        }
    }

    /// <summary>
    /// Builds a child-table command with the page's exclusive lower bound and inclusive upper bound
    /// as Int parameters, and no timeout. The caller owns the command and disposes it.
    /// </summary>
    private static SqlCommand BuildRangeCommand(SqlConnection connection, string sql, int afterId, int lastId)
    {
        var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        command.Parameters.Add("@after", System.Data.SqlDbType.Int).Value = afterId;
        command.Parameters.Add("@last", System.Data.SqlDbType.Int).Value = lastId;
        return command;
    }

    // -------------------------------------------------------------------------------------------
    // Transformation. Scalar header columns are carried by the output-mapping contract; receipt
    // references, EG codes and lookups stay here because they depend on cross-module identity rules.
    // -------------------------------------------------------------------------------------------

    protected override Guid? Transform(MigrationRunContext context, LegacyReceipt document, BatchBuffers buffers)
    {
        // Each check below records its own issue before returning null. A non-null result is the
        // receipt's GUID, returned only after every child row has been written.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(buffers);

        // The receipt number is the natural key for every GUID and row key written below, so a
        // blank number stops the receipt here.
        var receiptNumber = document.ReceiptNumber;
        if (string.IsNullOrWhiteSpace(receiptNumber))
        {
            // Without a receipt number, the issue is identified by the SysRcpID instead.
            context.Issues.Add(new MigrationIssue(
                Module,
                "SysRcp",
                document.SysRcpId.ToString(CultureInfo.InvariantCulture),
                "receiptNumber",
                MigrationIssue.Rules.MissingKey,
                "The receipt has no receipt number, so it has no natural key to migrate under.",
                IssueSeverity.Error));
            return null;
        }

        // A SysRcp row names three owners: the company, the branch and the point of sale it was issued
        // at. The target FKs require all three, so each must be mapped. The mapped company and branch
        // are then checked against the live tenant, which may fall back to a unique company/branch match.
        var companyId = context.Organisations.Company(document.IntOrNull("ComID"));
        var branchId = context.Organisations.Branch(document.IntOrNull("BrnID"));
        var pointOfSaleId = context.Organisations.PointOfSale(document.IntOrNull("PosID"));
        // One unmapped owner is enough to reject the receipt. DescribeUnmapped lists only the
        // owners that failed.
        if (companyId is null || branchId is null || pointOfSaleId is null)
        {
            context.Issues.Add(new MigrationIssue(
                Module, "SysRcp", receiptNumber, null, MigrationIssue.Rules.UnmappedOrganisation,
                $"These legacy organisation ids are not mapped to a target organisation: {DescribeUnmapped(document, companyId, branchId, pointOfSaleId)}.",
                IssueSeverity.Error));
            return null;
        }

        // ResolveOrganisation returns the company and branch pair to use in this tenant, or null
        // when neither the mapped ids nor a unique fallback exist there.
        var liveBranch = context.Lookups.ResolveOrganisation(companyId, branchId);
        if (liveBranch is null)
        {
            context.Issues.Add(new MigrationIssue(
                Module, "SysRcp", receiptNumber, "BrnID", MigrationIssue.Rules.InvalidOrganisationMapping,
                $"Mapped company {companyId.Value:D} / branch {branchId.Value:D} are not in this tenant database " +
                "and no unique company/branch fallback is available. Remap organisations against the same " +
                "environment you are migrating into (Production vs Testing/Dev).",
                IssueSeverity.Error));
            return null;
        }

        var (liveCompanyId, liveBranchId) = liveBranch.Value;
        // A fallback is accepted with a warning, and the live ids are written from here on. The
        // mapped point of sale is still used exactly as it was mapped.
        if (liveCompanyId != companyId.Value || liveBranchId != branchId.Value)
        {
            context.Issues.Add(new MigrationIssue(
                Module, "SysRcp", receiptNumber, "BrnID", MigrationIssue.Rules.InvalidOrganisationMapping,
                $"Mapped organisation GUIDs were missing in this tenant; used live company {liveCompanyId:D} / " +
                $"branch {liveBranchId:D}.",
                IssueSeverity.Warning));
        }

        // The issue date stamps the header, its children and their audit columns, so it cannot be left
        // null even when the legacy date is unusable — fall back to the ETA payload's own
        // dateTimeIssued before giving up.
        var issued = context.Dates.DecodeIssueDate(document.DecOrNull("dateTimeIssued"), document.Str("jsonSerialize"), "dateTimeIssued");
        if (!issued.HasValue)
        {
            context.Issues.Add(new MigrationIssue(
                Module, "SysRcp", receiptNumber, "dateTimeIssued", MigrationIssue.Rules.UnparseableDate,
                "Neither the numeric date nor the stored ETA payload yielded a usable issue date.", IssueSeverity.Error));
            return null;
        }

        // The five references are non-nullable on the target. A receipt that cannot be given one of
        // them is rejected rather than written against a default that would silently misclassify it.
        var references = ResolveReferences(context, document, liveCompanyId, receiptNumber);
        // ResolveReferences has already recorded an issue that lists every unresolved reference,
        // so none is added here.
        if (references is null)
        {
            return null;
        }

        // The receipt GUID is derived from the receipt entity name and the receipt number. Lines,
        // taxes and errors all link to it.
        var receiptId = context.IdFor(ReceiptEntity, receiptNumber);
        // The legacy validity flag, uuid, longId and submissionId feed the status mapper. The two
        // null slots are left empty on purpose for receipts. The mapped status is then narrowed by
        // ForArrivingReceipt before WriteHeader uses it.
        var status = TargetStatuses.ForArrivingReceipt(context.Statuses.Map(new LegacyStatusInput(
            null,
            document.Str("IsValid"),
            document.Str("uuid"),
            document.Str("longId"),
            null,
            document.Str("submissionId"))));

        // The header row is buffered before its lines, because the line, tax and error rows all
        // carry this receiptId.
        WriteHeader(context, buffers, document, receiptId, liveCompanyId, liveBranchId, pointOfSaleId.Value,
            references.Value, issued.Value, status);

        var lineIds = WriteLines(context, buffers, document, receiptId, liveCompanyId, issued.Value);
        if (lineIds is null)
        {
            // An unresolved item code rejects the whole receipt rather than writing a receipt whose
            // lines and taxes would no longer reconcile.
            return null;
        }

        // These run after WriteLines, since WriteLineTaxes needs the lineIds map. Tax rows and
        // error rows that cannot be written are dropped with warnings and do not reject the
        // receipt.
        WriteHeaderTaxes(context, buffers, document, receiptId, issued.Value);
        WriteLineTaxes(context, buffers, document, receiptId, lineIds, issued.Value);
        WriteErrors(context, buffers, document, receiptId, issued.Value);

        return receiptId;
    }

    /// <summary>
    /// Builds a comma-separated list of only the unmapped owners, showing their legacy ids. For
    /// example, with the company mapped but branch 12 and point of sale 7 unmapped, the result is
    /// "branch 12, point of sale 7".
    /// </summary>
    private static string DescribeUnmapped(
        LegacyReceipt document,
        Guid? companyId,
        Guid? branchId,
        Guid? pointOfSaleId)
    {
        var parts = new List<string>(3);
        if (companyId is null)
        {
            parts.Add($"company {document.IntOrNull("ComID")}");
        }

        if (branchId is null)
        {
            parts.Add($"branch {document.IntOrNull("BrnID")}");
        }

        if (pointOfSaleId is null)
        {
            parts.Add($"point of sale {document.IntOrNull("PosID")}");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// All five lookups are attempted before any result is reported, so a single issue names every
    /// reference that is missing. The activity type is resolved within the live company passed in.
    /// The other four use ResolveOrDefault on the legacy text.
    /// </summary>
    private ReceiptReferences? ResolveReferences(
        MigrationRunContext context,
        LegacyReceipt document,
        Guid? companyId,
        string key)
    {
        var activityTypeId = context.Lookups.ResolveActivityType(document.Str("activityCode"), companyId);
        var countryCodeId = context.Lookups.CountryCodes.ResolveOrDefault(document.Str("country"));
        var currencyCodeId = context.Lookups.CurrencyCodes.ResolveOrDefault(document.Str("currency"));
        var deliveryModeId = context.Lookups.OrderDeliveryModes.ResolveOrDefault(document.Str("orderdeliveryMode"));
        var paymentMethodId = context.Lookups.PaymentMethods.ResolveOrDefault(document.Str("paymentMethod"));

        // Each entry quotes the legacy value, for example "currency 'XYZ'; payment method ''", so
        // an empty source value is still visible in the message.
        var missing = new List<string>();
        if (activityTypeId is null)
        {
            missing.Add($"activity code '{document.Str("activityCode")}'");
        }

        if (countryCodeId is null)
        {
            missing.Add($"country '{document.Str("country")}'");
        }

        if (currencyCodeId is null)
        {
            missing.Add($"currency '{document.Str("currency")}'");
        }

        if (deliveryModeId is null)
        {
            missing.Add($"delivery mode '{document.Str("orderdeliveryMode")}'");
        }

        if (paymentMethodId is null)
        {
            missing.Add($"payment method '{document.Str("paymentMethod")}'");
        }

        if (missing.Count > 0)
        {
            context.Issues.Add(new MigrationIssue(
                Module, "SysRcp", key, null, MigrationIssue.Rules.UnresolvedLookup,
                "The target requires these as non-nullable foreign keys, but neither the legacy value nor a default row resolves: " +
                string.Join("; ", missing) + ".",
                IssueSeverity.Error));
            return null;
        }

        // Reaching this point means missing is empty, so all five values are non-null and the
        // null-forgiving operators cannot fail.
        return new ReceiptReferences(
            activityTypeId!.Value,
            countryCodeId!.Value,
            currencyCodeId!.Value,
            deliveryModeId!.Value,
            paymentMethodId!.Value);
    }

    /// <summary>
    /// Writes one receipts row. Text comes from Str, and nullable numbers such as ExchangeRate and
    /// the weights come from DecOrNull and keep their nulls. BeginRow records the source table and
    /// receipt number for this row.
    /// </summary>
    private static void WriteHeader(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceipt document,
        Guid receiptId,
        Guid companyId,
        Guid branchId,
        Guid pointOfSaleId,
        ReceiptReferences references,
        DateTimeOffset issued,
        string status)
    {
        var table = buffers["receipts"];
        var receiptNumber = document.ReceiptNumber;
        table.BeginRow("SysRcp", receiptNumber);

        // The row id is the deterministic receiptId that Transform also returns, and that child
        // rows use as ReceiptId.
        table.SetGuid("Id", receiptId);
        table.SetString("ReceiptNumber", receiptNumber);
        table.SetDate("DateTimeIssued", issued);

        // The company and branch written here are the live ids from ResolveOrganisation, which may
        // differ from the mapped ones.
        table.SetGuid("CompanyCodeId", companyId);
        table.SetGuid("BrancheId", branchId);
        table.SetGuid("PointOfSaleId", pointOfSaleId);
        table.SetGuid("ActivityTypeId", references.ActivityTypeId);
        table.SetGuid("CountryCodeId", references.CountryCodeId);
        table.SetGuid("CurrencyCodeId", references.CurrencyCodeId);
        table.SetGuid("OrderDeliveryModeId", references.DeliveryModeId);
        table.SetGuid("PaymentMethodId", references.PaymentMethodId);

        table.SetString("Uuid", document.Str("uuid"));
        table.SetString("PreviousUuid", document.Str("previousUUID"));
        table.SetString("ReferenceOldUuid", document.Str("referenceOldUUID"));
        // Both ReferencesreceiptNumber and ReferencereceiptNumber are filled from the same legacy
        // referencereceiptNumber column.
        table.SetString("ReferencesreceiptNumber", document.Str("referencereceiptNumber"));

        table.SetString("Currency", document.Str("currency"));
        table.SetDecimal("ExchangeRate", document.DecOrNull("exchangeRate"));
        table.SetString("SOrderNameCode", document.Str("sOrderNameCode"));
        table.SetString("OrderdeliveryMode", document.Str("orderdeliveryMode"));
        table.SetDecimal("GrossWeight", document.DecOrNull("grossWeight"));
        table.SetDecimal("NetWeight", document.DecOrNull("netWeight"));
        table.SetString("ReceiptType", document.Str("receiptType"));
        table.SetString("TypeVersion", document.Str("typeVersion"));
        table.SetString("Rin", document.Str("rin"));
        table.SetString("CompanyCodeTradeName", document.Str("companyTradeName"));
        table.SetString("BranchCode", document.Str("branchCode"));

        table.SetString("Country", document.Str("country"));
        table.SetString("Governate", document.Str("governate"));
        table.SetString("RegionCity", document.Str("regionCity"));
        table.SetString("Street", document.Str("street"));
        table.SetString("BuildingNumber", document.Str("buildingNumber"));
        table.SetString("PostalCode", document.Str("postalCode"));
        table.SetString("Floor", document.Str("floor"));
        table.SetString("Room", document.Str("room"));
        table.SetString("Landmark", document.Str("landmark"));
        table.SetString("AdditionalInformation", document.Str("additionalInformation"));
        table.SetString("DeviceSerialNumber", document.Str("deviceSerialNumber"));
        table.SetString("SyndicateLicenseNumber", document.Str("syndicateLicenseNumber"));
        table.SetString("ActivityCode", document.Str("activityCode"));

        table.SetString("Buyertype", document.Str("buyertype"));
        table.SetString("Buyerid", document.Str("buyerid"));
        table.SetString("Buyername", document.Str("buyername"));
        table.SetString("BuyermobileNumber", document.Str("buyermobileNumber"));
        table.SetString("BuyerpaymentNumber", document.Str("buyerpaymentNumber"));

        // Monetary columns are always written; an absent value is written as zero rather than null.
        table.SetDecimal("TotalSales", document.Dec("totalSales"));
        table.SetDecimal("TotalCommercialDiscount", document.Dec("totalCommercialDiscount"));
        table.SetDecimal("TotalItemsDiscount", document.Dec("totalItemsDiscount"));
        table.SetDecimal("ExtraReceiptDiscount", document.Dec("extraReceiptDiscount"));
        table.SetDecimal("NetAmount", document.Dec("netAmount"));
        table.SetDecimal("FeesAmount", document.Dec("feesAmount"));
        table.SetDecimal("TotalAmount", document.Dec("totalAmount"));
        table.SetDecimal("TaxTotals", document.Dec("taxTotals"));
        table.SetString("PaymentMethod", document.Str("paymentMethod"));
        table.SetDecimal("Adjustment", document.Dec("adjustment"));

        table.SetString("Contractorname", document.Str("contractorname"));
        table.SetDecimal("Contractoramount", document.Dec("contractoramount"));
        table.SetDecimal("Contractorrate", document.Dec("contractorrate"));
        table.SetDecimal("Beneficiaryamount", document.Dec("beneficiaryamount"));
        table.SetDecimal("Beneficiaryrate", document.Dec("beneficiaryrate"));

        table.SetString("SubmissionId", document.Str("submissionId"));
        table.SetString("LongId", document.Str("longId"));
        table.SetString("HashKey", document.Str("hashKey"));
        table.SetString("CorrelationId", document.Str("correlationId"));
        table.SetString("RequestTime", document.Str("requestTime"));
        table.SetString("JsonSerialize", document.Str("jsonSerialize"));
        table.SetString("IsSuccess", document.Str("IsSuccess"));
        table.SetString("IsValid", document.Str("IsValid"));
        table.SetBool("Pdfen", document.Bool("PDFEN"));
        table.SetBool("Pdfar", document.Bool("PDFAR"));
        // seq keeps a null when the source has none. It is not defaulted to zero.
        table.SetInt("Seq", document.IntOrNull("seq"));
        table.SetBytes("Qrimage", document.Bytes("QRImage"));
        table.SetBytes("QrimagePre", document.Bytes("QRImagePre"));

        table.SetString("ReferenceUuid", document.Str("referenceUUID"));
        table.SetString("ReferencereceiptNumber", document.Str("referencereceiptNumber"));

        // A receipt awaiting submission is always flagged MrgSts. Otherwise the legacy MrgSts flag
        // is kept.
        var awaitingSubmission = TargetStatuses.IsAwaitingSubmission(status);
        table.SetBool("MrgSts", awaitingSubmission || document.Bool("MrgSts"));
        // Retry state starts fresh: no retries counted and no next retry time.
        table.SetInt("RetryCount", 0);
        table.SetDate("NextRetryAt", null);
        table.SetString("StatusId", status);
        table.SetString("StatusReason", string.Empty);
        // SubmittedAt is the issue date only when the status is not awaiting submission and the
        // legacy uuid is non-blank. For example, a receipt with a uuid and a non-awaiting status
        // gets SubmittedAt = issued, and one with a blank uuid gets null.
        table.SetDate("SubmittedAt", !awaitingSubmission && !string.IsNullOrWhiteSpace(document.Str("uuid")) ? issued : null);

        // The key is deterministic, so a re-run produces the same key for the same receipt.
        table.SetString("IdempotencyKey", $"legacy-migration:{receiptId:N}");

        // Audit columns are stamped with the receipt's issue date, not the time of migration.
        table.StampAudit(context.TenantId, context.MigrationUserId, issued);
        table.FinishRow();
    }

    /// <summary>
    /// Writes one row per line and returns a map from source SysRcpTrnId to target line GUID. It
    /// returns null as soon as one item code cannot be resolved, and stops at that line.
    /// </summary>
    private Dictionary<int, Guid>? WriteLines(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceipt document,
        Guid receiptId,
        Guid? companyId,
        DateTimeOffset issued)
    {
        var table = buffers["lines"];
        var codes = buffers["egCodes"];
        var receiptNumber = document.ReceiptNumber;
        var lineIds = new Dictionary<int, Guid>();

        foreach (var line in document.Lines)
        {
            // The resolver reports its own issue when it fails. On success it gives the EG code
            // row id and the item code to write, which is used instead of line.ItemCode.
            var egCodeId = ItemCodeResolver.Resolve(context, Module, "SysRcpTrn", receiptNumber, line.ItemCode, companyId, codes, line.Description, out var itemCode);
            if (egCodeId is null)
            {
                return null;
            }

            // The line key pairs the receipt number with the line's own source id, so two lines that
            // arrive in either order still map to the same GUID on a re-run.
            var lineKey = $"{receiptNumber}|{line.SysRcpTrnId}";
            var lineId = context.IdFor(LineEntity, lineKey);
            // A later line with the same SysRcpTrnId overwrites the earlier map entry. Line taxes
            // for that id then link to the last such line.
            lineIds[line.SysRcpTrnId] = lineId;

            table.BeginRow("SysRcpTrn", lineKey);
            table.SetGuid("Id", lineId);
            table.SetGuid("ReceiptId", receiptId);
            table.SetGuid("EGCodeId", egCodeId);
            table.SetString("ReceiptNumber", receiptNumber);
            table.SetString("ReceiptNumberLines", line.ReceiptNumberLines);
            table.SetString("InternalCode", line.InternalCode);
            table.SetString("ItemCode", itemCode);
            table.SetString("Description", line.Description);
            table.SetString("ItemType", line.ItemType);
            table.SetString("UnitType", line.UnitType);
            table.SetDecimal("Quantity", line.Quantity);
            table.SetDecimal("UnitPrice", line.UnitPrice);
            table.SetDecimal("NetSale", line.NetSale);
            table.SetDecimal("TotalSale", line.TotalSale);
            table.SetDecimal("Total", line.Total);
            table.SetDecimal("CommercialDiscount", line.CommercialDiscount);
            table.SetDecimal("ItemDiscount", line.ItemDiscount);
            table.SetDecimal("ValueDifference", line.ValueDifference);
            table.SetDecimal("TaxableItems", line.TaxableItems);
            table.StampAudit(context.TenantId, context.MigrationUserId, issued);
            table.FinishRow();
        }

        return lineIds;
    }

    /// <summary>
    /// Each tax type is resolved first. An unresolved tax is dropped with a warning and does not
    /// use up an ordinal.
    /// </summary>
    private void WriteHeaderTaxes(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceipt document,
        Guid receiptId,
        DateTimeOffset issued)
    {
        var table = buffers["headerTaxes"];
        var receiptNumber = document.ReceiptNumber;
        var ordinal = 0;

        foreach (var tax in document.Taxes)
        {
            var taxTypeId = context.Lookups.TaxTypes.ResolveOrDefault(tax.TaxType);
            if (taxTypeId is null)
            {
                context.Issues.Add(new MigrationIssue(
                    Module, "SysRcpTax", receiptNumber, "taxType", MigrationIssue.Rules.UnresolvedLookup,
                    $"Tax type '{tax.TaxType}' does not resolve and ReceiptTaxs.TaxTypeId is not nullable, so this tax row was dropped.",
                    IssueSeverity.Warning));
                continue;
            }

            // A header can carry two taxes of the same type, so the ordinal keeps the two rows from
            // collapsing onto a single id.
            ordinal++;
            // For example, taxes T1, an unresolved type and T1 again for receipt R produce keys
            // "R|T1|1" and "R|T1|2".
            var taxKey = $"{receiptNumber}|{tax.TaxType}|{ordinal}";

            table.BeginRow("SysRcpTax", taxKey);
            table.SetGuid("Id", context.IdFor(HeaderTaxEntity, taxKey));
            table.SetGuid("ReceiptId", receiptId);
            table.SetGuid("TaxTypeId", taxTypeId);
            table.SetString("ReceiptNumber", receiptNumber);
            table.SetDecimal("Amount", tax.Amount);
            table.SetString("TaxType", tax.TaxType);
            table.SetString("DescEn", tax.DescEn);
            table.SetString("DescAr", tax.DescAr);
            table.StampAudit(context.TenantId, context.MigrationUserId, issued);
            table.FinishRow();
        }
    }

    /// <summary>
    /// A tax is kept only if its SysRcpTrnId is in lineIds, meaning its line was written for this
    /// receipt, and both its type and sub-type resolve. Dropped rows raise warnings and do not use
    /// up an ordinal.
    /// </summary>
    private void WriteLineTaxes(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceipt document,
        Guid receiptId,
        Dictionary<int, Guid> lineIds,
        DateTimeOffset issued)
    {
        var table = buffers["lineTaxes"];
        var receiptNumber = document.ReceiptNumber;
        var ordinal = 0;

        foreach (var tax in document.LineTaxes)
        {
            // This also drops taxes grouped under this receipt by receipt number whose line
            // belongs to a different header.
            if (tax.SysRcpTrnId is null || !lineIds.TryGetValue(tax.SysRcpTrnId.Value, out var lineId))
            {
                context.Issues.Add(new MigrationIssue(
                    Module, "SysRcpTrnTax", receiptNumber, "SysRcpTrnID", MigrationIssue.Rules.OrphanLineTax,
                    $"Tax row points at line {tax.SysRcpTrnId?.ToString(CultureInfo.InvariantCulture) ?? "(null)"}, which is not one of this receipt's lines. The tax row was dropped.",
                    IssueSeverity.Warning));
                continue;
            }

            var taxTypeId = context.Lookups.TaxTypes.ResolveOrDefault(tax.TaxType);
            var taxSubTypeId = context.Lookups.TaxSubTypes.ResolveOrDefault(tax.SubType);
            if (taxTypeId is null || taxSubTypeId is null)
            {
                context.Issues.Add(new MigrationIssue(
                    Module, "SysRcpTrnTax", receiptNumber, taxTypeId is null ? "taxType" : "subType", MigrationIssue.Rules.UnresolvedLookup,
                    $"Tax type '{tax.TaxType}' / sub-type '{tax.SubType}' does not resolve to a seeded row, and the target columns are not nullable, so this tax row was dropped.",
                    IssueSeverity.Warning));
                continue;
            }

            // One line legitimately carries many taxes (T4, T5, TBIO …), and two can share a type and
            // sub-type, so the ordinal distinguishes them.
            ordinal++;
            var taxKey = $"{receiptNumber}|{tax.SysRcpTrnId}|{tax.TaxType}|{tax.SubType}|{ordinal}";

            table.BeginRow("SysRcpTrnTax", taxKey);
            table.SetGuid("Id", context.IdFor(LineTaxEntity, taxKey));
            // The line tax links both to its line, through lineId from the map, and directly to
            // the receipt.
            table.SetGuid("ReceiptTransactionId", lineId);
            table.SetGuid("ReceiptId", receiptId);
            table.SetGuid("TaxTypeId", taxTypeId);
            table.SetGuid("TaxSubTypeId", taxSubTypeId);
            table.SetString("ReceiptNumber", receiptNumber);
            table.SetString("ReceiptNumberLines", tax.ReceiptNumberLines);
            table.SetString("InternalCode", tax.InternalCode);
            table.SetDecimal("Amount", tax.Amount);
            table.SetDecimal("Rate", tax.Rate);
            table.SetString("TaxType", tax.TaxType);
            table.SetString("SubType", tax.SubType);
            table.SetString("DescEn", tax.DescEn);
            table.SetString("DescAr", tax.DescAr);
            table.StampAudit(context.TenantId, context.MigrationUserId, issued);
            table.FinishRow();
        }
    }

    /// <summary>
    /// Every error row loaded for the receipt is written, since there is no lookup that can drop
    /// it. Keys run "R|1", "R|2" and so on in the order the rows were loaded.
    /// </summary>
    private static void WriteErrors(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceipt document,
        Guid receiptId,
        DateTimeOffset issued)
    {
        var table = buffers["errors"];
        var receiptNumber = document.ReceiptNumber;
        var ordinal = 0;

        foreach (var error in document.Errors)
        {
            ordinal++;
            var errorKey = $"{receiptNumber}|{ordinal}";

            table.BeginRow("SysRcpErrors", errorKey);
            table.SetGuid("Id", context.IdFor(ErrorEntity, errorKey));
            table.SetGuid("ReceiptId", receiptId);
            table.SetString("ReceiptNumber", receiptNumber);
            // Type is copied from the header's receiptType, because the SysRcpErrors query does
            // not select a type of its own.
            table.SetString("Type", document.Str("receiptType"));
            table.SetString("Uuid", error.Uuid);
            table.SetString("K", error.Key);
            table.SetString("V", error.Value);
            table.StampAudit(context.TenantId, context.MigrationUserId, issued);
            table.FinishRow();
        }
    }
}
