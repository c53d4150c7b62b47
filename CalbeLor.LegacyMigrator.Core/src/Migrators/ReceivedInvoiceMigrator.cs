/*
 * Moves legacy received invoices from the SysDocPur table and its four child tables into five
 * target row buffers: invoices, lines, header taxes, line taxes and errors. ExtractAsync reads
 * headers in pages ordered by SysDocPurID and groups each page by internalId. It then runs four
 * range queries that hang each child row on every header in the page with that internalId, and
 * yields the documents only after all four have run. Transform rejects a document that has no
 * UUID, no mapped company or no readable issue date; otherwise it writes the header and then the
 * lines, header taxes, line taxes and errors. WriteLines returns the line-code-to-id map that
 * WriteLineTaxes joins against, so WriteLines must run first. Each target row's Guid comes from
 * context.IdFor, given an entity name and a string key built from the invoice UUID.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Load;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>
/// The LegacyReceivedInvoice type parameter holds the raw header columns in Header, plus Lines,
/// Taxes, LineTaxes and Errors lists that the Load methods fill during extraction.
/// </summary>
public sealed class ReceivedInvoiceMigrator : DocumentBatchMigrator<LegacyReceivedInvoice>
{
    /// <summary>
    /// These entity names go to context.IdFor together with a per-row key to derive each row's
    /// Guid. They name the same target tables that CreateBuffers registers.
    /// </summary>
    private const string InvoiceEntity = "EReceivedInvoices.ReceivedInvoices";
    private const string LineEntity = "EReceivedInvoices.ReceivedInvoiceTransactions";
    private const string HeaderTaxEntity = "EReceivedInvoices.ReceivedInvoiceTaxs";
    private const string LineTaxEntity = "EReceivedInvoices.ReceivedInvoiceTransactionTaxs";
    private const string ErrorEntity = "EReceivedInvoices.ReceivedInvoiceErrorss";

    public override MigrationModule Module => MigrationModule.ReceivedInvoices;

    /// <summary>
    /// Counts in-scope header rows on a connection opened only for this call. It combines the
    /// date-scope, organisation-exclusion and resume-cursor clauses into a single where text for
    /// the count SQL.
    /// </summary>
    public override async Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        var scopeWhere = ScopeDateWhereClause(context)
                         + OrgExclusionSqlFilter.BuildWhereClause(MigrationModule.ReceivedInvoices, context.Organisations)
                         + ResumeCursorWhereClause(context, "SysDocPurID", true);
        var sql = SyncScopeSqlFilter.BuildCountSql(
            MigrationModule.ReceivedInvoices, scopeWhere);
        await using var command = new SqlCommand(sql, connection);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT can come back as int, or as long with COUNT_BIG. Convert.ToInt64 accepts either
        // and uses the invariant culture.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null document gives an empty key rather than throwing.
    /// </summary>
    protected override string SourceKeyOf(LegacyReceivedInvoice document) => document?.Uuid ?? string.Empty;

    /// <summary>
    /// Returns the header's SysDocPurID as an invariant string. A missing column, or a database
    /// NULL (which ReadHeaderPageAsync stores as null), gives a null cursor.
    /// </summary>
    protected override string? SourceCursorOf(LegacyReceivedInvoice document) =>
        document?.Header.TryGetValue("SysDocPurID", out var value) == true && value is not null
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Checks the header's ComID and BrnID, read as nullable ints, against the run's organisation
    /// exclusions.
    /// </summary>
    protected override bool IsInExcludedOrganisation(MigrationRunContext context, LegacyReceivedInvoice document) =>
        context.Organisations.IsExcluded(document.IntOrNull("ComID"), document.IntOrNull("BrnID"));

    protected override string SourceTableOf(LegacyReceivedInvoice document) => "SysDocPur";

    /// <summary>
    /// Registers one buffer per target table. The names "invoices", "lines", "headerTaxes",
    /// "lineTaxes" and "errors" are the exact strings the Write methods pass to the buffers
    /// indexer, so a rename must change both places.
    /// </summary>
    protected override BatchBuffers CreateBuffers(MigrationRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var buffers = new BatchBuffers();
        buffers.Register("invoices", context.TargetSchema.Require("EReceivedInvoices", "ReceivedInvoices"), context.Issues, Module);
        buffers.Register("lines", context.TargetSchema.Require("EReceivedInvoices", "ReceivedInvoiceTransactions"), context.Issues, Module);
        buffers.Register("headerTaxes", context.TargetSchema.Require("EReceivedInvoices", "ReceivedInvoiceTaxs"), context.Issues, Module);
        buffers.Register("lineTaxes", context.TargetSchema.Require("EReceivedInvoices", "ReceivedInvoiceTransactionTaxs"), context.Issues, Module);
        buffers.Register("errors", context.TargetSchema.Require("EReceivedInvoices", "ReceivedInvoiceErrorss"), context.Issues, Module);
        return buffers;
    }

    /// <summary>
    /// Opens one connection and keeps it open for the whole enumeration, including while documents
    /// are being yielded to the caller.
    /// </summary>
    protected override async IAsyncEnumerable<LegacyReceivedInvoice> ExtractAsync(
        MigrationRunContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // A BatchSize of zero or less would produce TOP (0), which returns no rows and would end
        // extraction at once. Clamping to at least 1 prevents this.
        var pageSize = Math.Max(context.Options.BatchSize, 1);
        // Extraction resumes from this starting id. CountSourceAsync applies the resume cursor as
        // a where clause instead.
        var lastId = ResumeAfterIntId(context);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = await ReadHeaderPageAsync(connection, lastId, pageSize, context, cancellationToken).ConfigureAwait(false);
            // An empty page means no header with a higher id is left in scope, so the stream ends.
            if (page.Count == 0) yield break;

            // Groups the page's headers by internalId with ordinal comparison. Headers that share
            // an internalId share one bucket, so two headers with internalId "A" (ids 10 and 11)
            // both receive every child row keyed "A". Headers with no internalId all share the ""
            // bucket.
            var byInternalId = new Dictionary<string, List<LegacyReceivedInvoice>>(StringComparer.Ordinal);
            foreach (var invoice in page)
            {
                if (!byInternalId.TryGetValue(invoice.InternalId, out var bucket))
                    byInternalId[invoice.InternalId] = bucket = [];
                bucket.Add(invoice);
            }

            // Page-bounded by row id: a child row reachable from more than one header row
            // is attached to every owning parent.
            var pageLastId = page[^1].IntOrNull("SysDocPurID") ?? lastId + pageSize;
            // The child queries filter only by header id range (lastId, pageLastId], not by the
            // date or organisation clauses. Children of headers that were filtered out can
            // therefore come back. Rows whose internalID matches no header in the page are skipped
            // at the lookup. The four loads run one after another because each reader is disposed
            // when its method returns, and a SqlConnection without MARS allows only one open
            // reader at a time.
            await LoadLinesAsync(connection, byInternalId, lastId, pageLastId, cancellationToken).ConfigureAwait(false);
            await LoadHeaderTaxesAsync(connection, byInternalId, lastId, pageLastId, cancellationToken).ConfigureAwait(false);
            await LoadLineTaxesAsync(connection, byInternalId, lastId, pageLastId, cancellationToken).ConfigureAwait(false);
            await LoadErrorsAsync(connection, byInternalId, lastId, pageLastId, cancellationToken).ConfigureAwait(false);

            // Documents are yielded only after all four child sets are attached, so each consumer
            // sees a complete document.
            foreach (var invoice in page)
                yield return invoice;
            // Moves the keyset cursor to the page's last id, so the next page starts strictly
            // after it.
            lastId = pageLastId;
        }
    }

    /// <summary>
    /// Keyset paging: takes up to pageSize headers with SysDocPurID greater than afterId, in
    /// ascending id order. Each row becomes a LegacyReceivedInvoice holding every column.
    /// </summary>
    private async Task<List<LegacyReceivedInvoice>> ReadHeaderPageAsync(
        SqlConnection connection,
        int afterId,
        int pageSize,
        MigrationRunContext context,
        CancellationToken cancellationToken)
    {
        var scopeWhere = ScopeDateWhereClause(context);
        var orgWhere = OrgExclusionSqlFilter.BuildWhereClause(MigrationModule.ReceivedInvoices, context.Organisations);
        // The scope and organisation clause texts are appended directly after the id condition, so
        // each must supply its own leading connector or be empty.
        var sql = $"""
            SELECT TOP (@take) *
            FROM   dbo.SysDocPur
            WHERE  SysDocPurID > @after {scopeWhere}{orgWhere}
            ORDER BY SysDocPurID;
            """;
        // A CommandTimeout of 0 lets the query run without a time limit.
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        command.Parameters.Add("@take", System.Data.SqlDbType.Int).Value = pageSize;
        command.Parameters.Add("@after", System.Data.SqlDbType.Int).Value = afterId;
        var page = new List<LegacyReceivedInvoice>(pageSize);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column lookups ignore case, so the "uuid" and "internalId" reads below match
            // whatever casing the table uses. Database NULLs are stored as null.
            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            // A missing or null uuid or internalId becomes an empty string. Transform later
            // rejects an empty uuid.
            var uuid = row.TryGetValue("uuid", out var u) ? u?.ToString() ?? string.Empty : string.Empty;
            var internalId = row.TryGetValue("internalId", out var i2) ? i2?.ToString() ?? string.Empty : string.Empty;
            page.Add(new LegacyReceivedInvoice { Header = row, Uuid = uuid, InternalId = internalId });
        }
        return page;
    }

    /// <summary>
    /// Loads line rows for every header in the id range. Text columns are wrapped in ISNULL and
    /// default to empty strings. Rows are ordered by internalID and then internalCode, and that
    /// order decides which repeat WriteLines numbers as the second occurrence of a code.
    /// </summary>
    private static async Task LoadLinesAsync(
        SqlConnection connection,
        Dictionary<string, List<LegacyReceivedInvoice>> byInternalId,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        await using var command = BuildRangeCommand(connection,
            """
            SELECT  t.internalID, t.internalCode, ISNULL(t.itemCode, '') AS itemCode,
                    ISNULL(t.description, '') AS description, ISNULL(t.itemType, '') AS itemType,
                    ISNULL(t.unitType, '') AS unitType, t.quantity, t.salesTotal, t.total,
                    t.totalTaxableFees, t.valueDifference, t.netTotal, t.itemsDiscount,
                    t.dscrate, t.dscamount, ISNULL(t.untvalcurrencySold, '') AS untvalcurrencySold,
                    t.untvalamountSold, t.untvalamountEGP, t.currencyExchangeRate
            FROM    dbo.SysDocPurTrn AS t
            WHERE   EXISTS (SELECT 1 FROM dbo.SysDocPur AS h
                            WHERE h.internalId = t.internalID
                              AND h.SysDocPurID > @after AND h.SysDocPurID <= @last)
            ORDER BY t.internalID, t.internalCode;
            """, afterId, lastId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var key = reader.Str("internalID");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            var line = new SysDocLine
            {
                InternalId = key,
                InternalCode = reader.Str("internalCode"),
                ItemCode = reader.Str("itemCode"),
                Description = reader.Str("description"),
                ItemType = reader.Str("itemType"),
                UnitType = reader.Str("unitType"),
                Quantity = reader.Dec("quantity"),
                SalesTotal = reader.Dec("salesTotal"),
                Total = reader.Dec("total"),
                TotalTaxableFees = reader.Dec("totalTaxableFees"),
                ValueDifference = reader.Dec("valueDifference"),
                NetTotal = reader.Dec("netTotal"),
                ItemsDiscount = reader.Dec("itemsDiscount"),
                Dscrate = reader.Dec("dscrate"),
                Dscamount = reader.Dec("dscamount"),
                UntvalcurrencySold = reader.Str("untvalcurrencySold"),
                UntvalamountSold = reader.Dec("untvalamountSold"),
                UntvalamountEgp = reader.Dec("untvalamountEGP"),
                CurrencyExchangeRate = reader.Dec("currencyExchangeRate"),
            };
            // The same SysDocLine instance is added to every header that shares the internalID.
            foreach (var owner in owners) owner.Lines.Add(line);
        }
    }

    /// <summary>
    /// Loads header tax rows for the id range, keyed by internalID under the alias documentKey.
    /// </summary>
    private static async Task LoadHeaderTaxesAsync(
        SqlConnection connection,
        Dictionary<string, List<LegacyReceivedInvoice>> byInternalId,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        // Attached to every invoice sharing the parent internalID.
        await using var command = BuildRangeCommand(connection,
            """
            SELECT  ISNULL(x.internalID, '') AS documentKey, ISNULL(x.taxType, '') AS taxType, x.amount,
                    ISNULL(x.Desc_en, '') AS descEn, ISNULL(x.Desc_ar, '') AS descAr
            FROM    dbo.SysDocPurTax AS x
            WHERE   EXISTS (SELECT 1 FROM dbo.SysDocPur AS h
                            WHERE h.internalId = x.internalID
                              AND h.SysDocPurID > @after AND h.SysDocPurID <= @last);
            """, afterId, lastId);
        // The query has no ORDER BY. The order of Taxes, and so the ordinals WriteHeaderTaxes puts
        // into its keys, follows whatever order the server returns the rows in.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var key = reader.Str("documentKey");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            var tax = new LegacyHeaderTax(key, reader.Str("taxType"), reader.Dec("amount"), reader.Str("descEn"), reader.Str("descAr"));
            foreach (var owner in owners) owner.Taxes.Add(tax);
        }
    }

    /// <summary>
    /// Loads per-line tax rows. lineCode carries the line's internalCode, which WriteLineTaxes
    /// later uses to find the owning line. Like the header taxes, these rows come back without an
    /// ORDER BY.
    /// </summary>
    private static async Task LoadLineTaxesAsync(
        SqlConnection connection,
        Dictionary<string, List<LegacyReceivedInvoice>> byInternalId,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        await using var command = BuildRangeCommand(connection,
            """
            SELECT  ISNULL(x.internalid, '') AS documentKey, ISNULL(x.internalCode, '') AS lineCode,
                    ISNULL(x.taxType, '') AS taxType, ISNULL(x.subType, '') AS subType,
                    x.amount, x.rate, ISNULL(x.Desc_en, '') AS descEn, ISNULL(x.Desc_ar, '') AS descAr
            FROM    dbo.SysDocPurTrnTax AS x
            WHERE   EXISTS (SELECT 1 FROM dbo.SysDocPur AS h
                            WHERE h.internalId = x.internalid
                              AND h.SysDocPurID > @after AND h.SysDocPurID <= @last);
            """, afterId, lastId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var key = reader.Str("documentKey");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            var tax = new LegacyLineTax(key, reader.Str("lineCode"), reader.Str("taxType"), reader.Str("subType"),
                reader.Dec("amount"), reader.Dec("rate"), reader.Str("descEn"), reader.Str("descAr"));
            foreach (var owner in owners) owner.LineTaxes.Add(tax);
        }
    }

    /// <summary>
    /// Loads error rows. Each error also carries a uuid, which can narrow which header it belongs
    /// to.
    /// </summary>
    private static async Task LoadErrorsAsync(
        SqlConnection connection,
        Dictionary<string, List<LegacyReceivedInvoice>> byInternalId,
        int afterId,
        int lastId,
        CancellationToken cancellationToken)
    {
        await using var command = BuildRangeCommand(connection,
            """
            SELECT  e.internalID, ISNULL(e.uuid, '') AS uuid, ISNULL(e.K, '') AS K, ISNULL(e.V, '') AS V
            FROM    dbo.SysDocPurErrors AS e
            WHERE   EXISTS (SELECT 1 FROM dbo.SysDocPur AS h
                            WHERE h.internalId = e.internalID
                              AND h.SysDocPurID > @after AND h.SysDocPurID <= @last);
            """, afterId, lastId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var key = reader.Str("internalID");
            var uuid = reader.Str("uuid");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            var error = new LegacyDocumentError(key, uuid, reader.Str("K"), reader.Str("V"));
            // When the error's uuid is not blank and matches one owner's Uuid (ignoring case),
            // only that owner gets it. Otherwise every owner gets it. With owners U1 and U2
            // sharing internalId "A", an error with uuid "u2" goes to U2 alone, while an error
            // with a blank uuid goes to both.
            var owner = owners.FirstOrDefault(d => !string.IsNullOrWhiteSpace(uuid) &&
                                                   string.Equals(d.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            if (owner is not null) owner.Errors.Add(error);
            else foreach (var candidate in owners) candidate.Errors.Add(error);
        }
    }

    private static SqlCommand BuildRangeCommand(SqlConnection connection, string sql, int afterId, int lastId)
    {
        var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        command.Parameters.Add("@after", System.Data.SqlDbType.Int).Value = afterId;
        command.Parameters.Add("@last", System.Data.SqlDbType.Int).Value = lastId;
        return command;
    }

    /// <summary>
    /// Turns one extracted document into buffered rows and returns the invoice Guid. It returns
    /// null after logging an Error issue when the document is rejected. All three rejection checks
    /// run before anything is written, so a rejected document leaves no partial rows in the
    /// buffers.
    /// </summary>
    protected override Guid? Transform(MigrationRunContext context, LegacyReceivedInvoice document, BatchBuffers buffers)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(buffers);

        var uuid = document.Uuid;
        // Uuid was set to empty in ReadHeaderPageAsync when the column was missing or null, so
        // this check covers both cases as well as whitespace-only values.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            // internalId is not unique in this table, so without a UUID the document
            // cannot be identified or keyed.
            context.Issues.Add(new MigrationIssue(Module, "SysDocPur", document.InternalId, "uuid", MigrationIssue.Rules.MissingKey,
                "The received invoice has no UUID. Because internalId is not unique in this table, a UUID is required to identify the document.",
                IssueSeverity.Error));
            return null;
        }

        // The legacy ComID must map to a target company; an unmapped or missing ComID stops the
        // document here.
        var companyId = context.Organisations.Company(document.IntOrNull("ComID"));
        if (companyId is null)
        {
            context.Issues.Add(new MigrationIssue(Module, "SysDocPur", uuid, "ComID", MigrationIssue.Rules.UnmappedOrganisation,
                $"Legacy company {document.IntOrNull("ComID")} is not mapped to a target company.",
                IssueSeverity.Error));
            return null;
        }

        // The issue date is read first from the text column. If that fails, it is read from the
        // dateTimeIssued field of the stored jsonSerialize payload, and such a date is tagged as
        // DateSource.JsonPayload.
        var issuedDecoded = context.Dates.DecodeTextDate(document.Str("dateTimeIssued"));
        if (!issuedDecoded.HasValue)
        {
            var recovered = LegacyDateDecoder.TryReadJsonDate(document.Str("jsonSerialize"), "dateTimeIssued");
            if (recovered.HasValue) issuedDecoded = new DecodedDate(recovered.Value, DateSource.JsonPayload);
        }
        if (!issuedDecoded.HasValue)
        {
            context.Issues.Add(new MigrationIssue(Module, "SysDocPur", uuid, "dateTimeIssued", MigrationIssue.Rules.UnparseableDate,
                $"Could not parse the issue date '{document.Str("dateTimeIssued")}' from the text column or the stored payload.",
                IssueSeverity.Error));
            return null;
        }
        var issued = issuedDecoded.Value;

        // The received date may fail to decode. WriteHeader then stores the issue date in its
        // place.
        var received = context.Dates.DecodeTextDate(document.Str("dateTimeReceived"));

        // The invoice Guid is keyed by the UUID alone, so every line, tax and error row of this
        // document points at this one id.
        var invoiceId = context.IdFor(InvoiceEntity, uuid);
        var status = context.Statuses.Map(new LegacyStatusInput(
            document.Str("statusId"), document.Str("status"), uuid,
            document.Str("longId"), document.Str("cancelRequestDate"), null));

        // WriteLines must run before WriteLineTaxes because the line taxes join to the line ids it
        // returns.
        WriteHeader(context, buffers, document, invoiceId, companyId.Value, issued, received, status);

        var lineIds = WriteLines(context, buffers, document, invoiceId, issued);
        WriteHeaderTaxes(context, buffers, document, invoiceId, issued);
        WriteLineTaxes(context, buffers, document, invoiceId, lineIds, issued);
        WriteErrors(context, buffers, document, invoiceId, issued);
        return invoiceId;
    }

    /// <summary>
    /// Writes one invoice row. Columns are mostly copied straight from the header dictionary, and
    /// the decoded dates and the mapped status come from Transform. BeginRow and FinishRow bracket
    /// the Set calls for that row.
    /// </summary>
    private static void WriteHeader(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceivedInvoice document,
        Guid invoiceId,
        Guid companyId,
        DateTimeOffset issued,
        DecodedDate received,
        string? status)
    {
        var buffer = buffers["invoices"];
        var uuid = document.Uuid;
        buffer.BeginRow("SysDocPur", uuid);
        buffer.SetGuid("Id", invoiceId);
        buffer.SetGuid("CompanyCodeId", companyId);
        buffer.SetString("PublicUrl", document.Str("publicUrl"));
        buffer.SetString("SubmissionId", document.Str("submissionUUID"));
        buffer.SetString("Uuid", uuid);
        buffer.SetString("LongId", document.Str("longId"));
        buffer.SetString("InternalId", document.InternalId);
        buffer.SetString("TypeName", document.Str("typeName"));
        buffer.SetString("DocumentTypeNamePrimaryLang", document.Str("documentTypeNamePrimaryLang"));
        buffer.SetString("DocumentTypeNameSecondaryLang", document.Str("documentTypeNameSecondaryLang"));
        buffer.SetString("TypeVersionName", document.Str("typeVersionName"));
        buffer.SetString("IssuerId", document.Str("issuerId"));
        buffer.SetString("IssuerName", document.Str("issuerName"));
        buffer.SetString("ReceiverId", document.Str("receiverId"));
        buffer.SetString("ReceiverName", document.Str("receiverName"));
        buffer.SetDate("DateTimeIssued", issued);
        // When the received date did not decode, for example a blank dateTimeReceived,
        // DateTimeReceived takes the issue date.
        buffer.SetDate("DateTimeReceived", received.HasValue ? received.Value : issued);
        buffer.SetDecimal("TotalSales", document.Dec("totalSales"));
        buffer.SetDecimal("TotalDiscount", document.Dec("totalDiscount"));
        buffer.SetDecimal("NetAmount", document.Dec("netAmount"));
        buffer.SetDecimal("Total", document.Dec("total"));
        buffer.SetDecimal("MaxPercision", document.Dec("maxPercision"));
        buffer.SetDecimal("TaxTotals", document.Dec("taxTotals"));
        buffer.SetDecimal("ExtraDiscountAmount", document.Dec("extraDiscountAmount"));
        buffer.SetDecimal("TotalItemsDiscountAmount", document.Dec("totalItemsDiscountAmount"));
        buffer.SetString("InvoiceLineItemCodes", document.Str("invoiceLineItemCodes"));
        buffer.SetString("CancelRequestDate", document.Str("cancelRequestDate"));
        buffer.SetString("RejectRequestDate", document.Str("rejectRequestDate"));
        buffer.SetString("CancelRequestDelayedDate", document.Str("cancelRequestDelayedDate"));
        buffer.SetString("RejectRequestDelayedDate", document.Str("rejectRequestDelayedDate"));
        buffer.SetString("DeclineCancelRequestDate", document.Str("declineCancelRequestDate"));
        buffer.SetString("DeclineRejectRequestDate", document.Str("declineRejectRequestDate"));
        buffer.SetString("DocumentStatusReason", document.Str("documentStatusReason"));
        buffer.SetString("Status", status);
        buffer.SetString("CreatedByUserId", document.Str("createdByUserId"));
        buffer.SetBool("Pdfen", document.Bool("PDFEN"));
        buffer.SetBool("Pdfar", document.Bool("PDFAR"));
        buffer.SetString("Notes", document.Str("Notes"));
        buffer.SetString("TransformationStatus", document.Str("transformationStatus"));
        buffer.SetString("StatusId", document.Str("statusId"));
        buffer.SetString("CanbeCancelledUntil", document.Str("canbeCancelledUntil"));
        buffer.SetString("CanbeRejectedUntil", document.Str("canbeRejectedUntil"));
        buffer.SetString("JsonSerialize", document.Str("jsonSerialize"));
        buffer.SetString("Country", document.Str("country"));
        buffer.SetString("Governate", document.Str("governate"));
        buffer.SetString("RegionCity", document.Str("regionCity"));
        buffer.SetString("Street", document.Str("street"));
        buffer.SetString("BuildingNumber", document.Str("buildingNumber"));
        buffer.SetString("PostalCode", document.Str("postalCode"));
        buffer.SetString("Floor", document.Str("floor"));
        buffer.SetString("Room", document.Str("room"));
        buffer.SetString("Landmark", document.Str("landmark"));
        buffer.SetString("AdditionalInformation", document.Str("additionalInformation"));
        // These optional dates are written as null when their text does not decode, and the
        // document is still accepted.
        buffer.SetDate("ServiceDeliveryDate", ParseOptionalDate(context, document.Str("serviceDeliveryDate")));
        buffer.SetDate("CustomsClearanceDate", ParseOptionalDate(context, document.Str("customsClearanceDate")));
        buffer.SetString("CustomsDeclarationNumber", document.Str("customsDeclarationNumber"));
        buffer.SetString("EPaymentNumber", document.Str("ePaymentNumber"));
        buffer.SetString("PurchaseOrderDescription", document.Str("purchaseOrderDescription"));
        buffer.SetString("Delivery", document.Str("delivery"));
        buffer.SetString("Payment", document.Str("payment"));
        buffer.SetString("DocumentLinesTotalCount", document.Str("documentLinesTotalCount"));
        buffer.SetString("ReferencesUuid", document.Str("referencesUUID"));
        buffer.SetString("SalesOrderDescription", document.Str("salesOrderDescription"));
        buffer.SetString("SalesOrderReference", document.Str("salesOrderReference"));
        buffer.SetString("ProformaInvoiceNumber", document.Str("proformaInvoiceNumber"));
        buffer.SetString("PurchaseOrderReference", document.Str("purchaseOrderReference"));
        buffer.SetString("CurrenciesSold", document.Str("currenciesSold"));
        buffer.SetString("LateSubmissionRequestNumber", document.Str("lateSubmissionRequestNumber"));
        buffer.SetBool("UpdatedSts", document.Bool("UpdatedSTS"));
        // The audit fields use the migration user and tenant, with the issue date as the
        // timestamp.
        buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
        buffer.FinishRow();
    }

    /// <summary>
    /// Returns the decoded instant, or null when DecodeTextDate reports no value.
    /// </summary>
    private static DateTimeOffset? ParseOptionalDate(MigrationRunContext context, string? value) =>
        context.Dates.DecodeTextDate(value) is { HasValue: true } d ? d.Value : null;

    /// <summary>
    /// Writes one row per attached line and returns a map from line code to the Guid written for
    /// it. WriteLineTaxes uses that map to join each tax to its line.
    /// </summary>
    private static Dictionary<string, Guid> WriteLines(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceivedInvoice document,
        Guid invoiceId,
        DateTimeOffset issued)
    {
        var buffer = buffers["lines"];
        var uuid = document.Uuid;
        // lineIds ignores case, while occurrences counts codes by ordinal comparison. Codes "a"
        // and "A" therefore both count as first occurrences and get separate keys, "U1|a" and
        // "U1|A", but they share one lineIds entry, which holds whichever was written later.
        var lineIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in document.Lines)
        {
            // The key is uuid plus line code, e.g. "U1|3". A code repeated on the invoice (the
            // lines of every header sharing its internalId are attached) adds its occurrence, e.g.
            // "U1|3|2", so each row keeps its own Id; lineIds keeps the later one.
            var occurrence = occurrences[line.InternalCode] = occurrences.GetValueOrDefault(line.InternalCode) + 1;
            // For code "3" seen twice on invoice U1, the keys are "U1|3" and then "U1|3|2".
            var entityKey = uuid + '|' + line.InternalCode + (occurrence > 1 ? "|" + occurrence : string.Empty);
            var lineId = context.IdFor(LineEntity, entityKey);
            // A later line with the same code overwrites the earlier map entry, so its line taxes
            // join to the last such line.
            lineIds[line.InternalCode] = lineId;
            buffer.BeginRow("SysDocPurTrn", entityKey);
            buffer.SetGuid("Id", lineId);
            buffer.SetGuid("ReceivedInvoiceId", invoiceId);
            buffer.SetString("InternalId", document.InternalId);
            buffer.SetString("InternalIdnumberLines", line.InternalCode);
            buffer.SetString("InternalCode", line.InternalCode);
            buffer.SetString("ItemCode", line.ItemCode);
            buffer.SetString("Description", line.Description);
            buffer.SetString("ItemType", line.ItemType);
            buffer.SetString("UnitType", line.UnitType);
            buffer.SetDecimal("Quantity", line.Quantity);
            buffer.SetDecimal("SalesTotal", line.SalesTotal);
            buffer.SetDecimal("Total", line.Total);
            buffer.SetDecimal("TotalTaxableFees", line.TotalTaxableFees);
            buffer.SetDecimal("ValueDifference", line.ValueDifference);
            buffer.SetDecimal("NetTotal", line.NetTotal);
            buffer.SetDecimal("ItemsDiscount", line.ItemsDiscount);
            buffer.SetDecimal("Dscrate", line.Dscrate);
            buffer.SetDecimal("Dscamount", line.Dscamount);
            buffer.SetString("UntvalcurrencySold", line.UntvalcurrencySold);
            buffer.SetDecimal("UntvalamountSold", line.UntvalamountSold);
            buffer.SetDecimal("UntvalamountEgp", line.UntvalamountEgp);
            buffer.SetDecimal("CurrencyExchangeRate", line.CurrencyExchangeRate);
            buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
            buffer.FinishRow();
        }
        return lineIds;
    }

    /// <summary>
    /// Writes one row per header tax. The ordinal counts across all of the document's taxes, not
    /// per type: taxes T1, T2, T1 give the keys "U1|T1|1", "U1|T2|2" and "U1|T1|3", so repeated
    /// types stay distinct.
    /// </summary>
    private static void WriteHeaderTaxes(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceivedInvoice document,
        Guid invoiceId,
        DateTimeOffset issued)
    {
        var buffer = buffers["headerTaxes"];
        var uuid = document.Uuid;
        var ordinal = 0;
        foreach (var tax in document.Taxes)
        {
            ordinal++;
            var entityKey = $"{uuid}|{tax.TaxType}|{ordinal}";
            buffer.BeginRow("SysDocPurTax", entityKey);
            buffer.SetGuid("Id", context.IdFor(HeaderTaxEntity, entityKey));
            buffer.SetGuid("ReceivedInvoiceId", invoiceId);
            buffer.SetString("InternalId", document.InternalId);
            buffer.SetDecimal("Amount", tax.Amount);
            buffer.SetString("TaxType", tax.TaxType);
            buffer.SetString("DescEn", tax.DescEn);
            buffer.SetString("DescAr", tax.DescAr);
            buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
            buffer.FinishRow();
        }
    }

    /// <summary>
    /// Writes line tax rows, each joined through LineTaxJoiner to a line written by WriteLines.
    /// This method is not static because the issues it raises need the Module property.
    /// </summary>
    private void WriteLineTaxes(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceivedInvoice document,
        Guid invoiceId,
        Dictionary<string, Guid> lineIds,
        DateTimeOffset issued)
    {
        var buffer = buffers["lineTaxes"];
        var uuid = document.Uuid;
        var ordinal = 0;
        foreach (var tax in document.LineTaxes)
        {
            // The join uses the tax's line code, the lineIds map and the configured
            // orphan-line-tax option. The result's Kind, IsMatched and LineId decide whether and
            // where the row is written.
            var join = LineTaxJoiner.Resolve(tax.LineCode, lineIds, context.Options.OrphanLineTax);
            // Any join that is not Exact gets a Warning issue, even when a line is still matched.
            // Only unmatched taxes are skipped.
            if (join.Kind != LineTaxJoinKind.Exact)
            {
                context.Issues.Add(new MigrationIssue(Module, "SysDocPurTrnTax", uuid, "internalCode",
                    MigrationIssue.Rules.OrphanLineTax, LineTaxJoiner.Describe(join, tax.LineCode, lineIds.Count), IssueSeverity.Warning));
                if (!join.IsMatched) continue;
            }

            // The ordinal counts only the taxes that are written. If the second of three taxes is
            // skipped, the written ones get ordinals 1 and 2.
            ordinal++;
            var entityKey = $"{uuid}|{tax.LineCode}|{tax.TaxType}|{tax.SubType}|{ordinal}";
            buffer.BeginRow("SysDocPurTrnTax", entityKey);
            buffer.SetGuid("Id", context.IdFor(LineTaxEntity, entityKey));
            // For a non-exact but matched join, this is the line id the joiner chose, not
            // necessarily the line with the same code.
            buffer.SetGuid("ReceivedInvoiceTransactionId", join.LineId);
            buffer.SetGuid("ReceivedInvoiceId", invoiceId);
            buffer.SetString("InternalId", document.InternalId);
            buffer.SetString("InternalIdnumberLines", tax.LineCode);
            buffer.SetString("InternalCode", tax.LineCode);
            buffer.SetDecimal("Amount", tax.Amount);
            buffer.SetDecimal("Rate", tax.Rate);
            buffer.SetString("TaxType", tax.TaxType);
            buffer.SetString("SubType", tax.SubType);
            buffer.SetString("DescEn", tax.DescEn);
            buffer.SetString("DescAr", tax.DescAr);
            buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
            buffer.FinishRow();
        }
    }

    /// <summary>
    /// Writes one row per attached error, keyed by UUID and position, e.g. "U1|1" and "U1|2". The
    /// error's own uuid is stored as is, so it can be blank or different from the invoice UUID when
    /// the error was shared among several headers.
    /// </summary>
    private static void WriteErrors(
        MigrationRunContext context,
        BatchBuffers buffers,
        LegacyReceivedInvoice document,
        Guid invoiceId,
        DateTimeOffset issued)
    {
        var buffer = buffers["errors"];
        var uuid = document.Uuid;
        var ordinal = 0;
        foreach (var error in document.Errors)
        {
            ordinal++;
            var entityKey = $"{uuid}|{ordinal}";
            buffer.BeginRow("SysDocPurErrors", entityKey);
            buffer.SetGuid("Id", context.IdFor(ErrorEntity, entityKey));
            buffer.SetGuid("ReceivedInvoiceId", invoiceId);
            buffer.SetString("InternalId", document.InternalId);
            // Type takes the owning invoice's typeName, not a value from the error row.
            buffer.SetString("Type", document.Str("typeName"));
            buffer.SetString("Uuid", error.Uuid);
            buffer.SetString("K", error.Key);
            buffer.SetString("V", error.Value);
            buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
            buffer.FinishRow();
        }
    }
}
