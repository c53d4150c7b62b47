/*
 * Copies sent e-invoice documents from SysDoc and its child tables into the EInvoices tables.
 * ExtractAsync reads a page of SysDoc headers in uuid order and groups them by internalID.
 * LoadChildrenAsync then fills in lines, header taxes, line taxes and errors, using one query per
 * child table. Transform checks the uuid, the company and the issue date in turn. It then writes
 * the header, the lines (resolving item codes, which may stage rows in egCodes), the header taxes,
 * the line taxes joined to the line ids WriteLines returns, and the errors. Every child row's
 * source key starts with the header uuid.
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
/// Migrates SysDoc headers with their lines, header taxes, line taxes and errors into the EInvoices tables.
/// Pages are keyed by uuid, which is also each document's source key; the children are attached by the header's internalID.
/// </summary>
/// <remarks>
/// The module keeps no resume cursor (<see cref="MigrationLedger.SupportsResumeCursor"/>): a re-run reads from
/// the start and the skip probe passes over documents already in the target.
/// </remarks>
public sealed class SentInvoiceMigrator : DocumentBatchMigrator<LegacySentInvoice>
{
    /// <summary>
    /// Entity names handed to context.IdFor with each row's composite key, such as uuid|lineCode
    /// for a line.
    /// </summary>
    private const string InvoiceEntity = "EInvoices.Invoices";
    private const string LineEntity = "EInvoices.InvoiceTransactions";
    private const string HeaderTaxEntity = "EInvoices.InvoiceTaxs";
    private const string LineTaxEntity = "EInvoices.InvoiceTransactionTaxs";
    private const string ErrorEntity = "EInvoices.InvoiceErrors";

    public override MigrationModule Module => MigrationModule.SentInvoices;

    public override async Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The same filters as the header page: a document without a uuid is never read, so it is not counted.
        var where = " AND uuid > N''" + ScopeDateWhereClause(context) + OrgExclusionSqlFilter.BuildWhereClause(Module, context.Organisations);
        await using var command = new SqlCommand(SyncScopeSqlFilter.BuildCountSql(Module, where), connection);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The uuid is the source key as read, untrimmed; Transform rejects a blank one.
    /// </summary>
    protected override string SourceKeyOf(LegacySentInvoice document) => document?.Header.Uuid ?? string.Empty;

    /// <summary>
    /// Returning null means no cursor is recorded for this module, and ExtractAsync always begins
    /// from the empty string.
    /// </summary>
    protected override string? SourceCursorOf(LegacySentInvoice document) => null;

    /// <summary>
    /// Exclusion is checked on both the company and the branch, whereas the company alone decides
    /// the item code module.
    /// </summary>
    protected override bool IsInExcludedOrganisation(MigrationRunContext context, LegacySentInvoice document) =>
        context.Organisations.IsExcluded(document.Header.ComId, document.Header.BrnId);

    protected override string SourceTableOf(LegacySentInvoice document) => "SysDoc";

    protected override BatchBuffers CreateBuffers(MigrationRunContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var buffers = new BatchBuffers();
        // Lines resolve their item codes through ItemCodeResolver, which may add placeholders to egCodes.
        buffers.Register("egCodes", context.TargetSchema.Require("SKitsConfigs", "EGCodes"), context.Issues, Module);
        buffers.Register("invoices", context.TargetSchema.Require("EInvoices", "Invoices"), context.Issues, Module);
        buffers.Register("lines", context.TargetSchema.Require("EInvoices", "InvoiceTransactions"), context.Issues, Module);
        buffers.Register("headerTaxes", context.TargetSchema.Require("EInvoices", "InvoiceTaxs"), context.Issues, Module);
        buffers.Register("lineTaxes", context.TargetSchema.Require("EInvoices", "InvoiceTransactionTaxs"), context.Issues, Module);
        buffers.Register("errors", context.TargetSchema.Require("EInvoices", "InvoiceErrors"), context.Issues, Module);
        return buffers;
    }

    /// <summary>
    /// Streams header pages in uuid order; the children of the page's uuid range (<c>@after</c>, last uuid] are
    /// attached to every header sharing their internalID before the page is yielded.
    /// </summary>
    protected override async IAsyncEnumerable<LegacySentInvoice> ExtractAsync(
        MigrationRunContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var connection = new SqlConnection(context.SourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // A BatchSize below 1 is raised to 1, which also keeps @take bound in ReadRowsAsync.
        var pageSize = Math.Max(context.Options.BatchSize, 1);
        var headerSql = $"""
            SELECT TOP (@take) *
            FROM   dbo.SysDoc
            WHERE  uuid > @after {ScopeDateWhereClause(context)}{OrgExclusionSqlFilter.BuildWhereClause(Module, context.Organisations)}
            ORDER BY uuid;
            """;
        // Every run starts before the first uuid, because the module keeps no cursor.
        var after = string.Empty;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rows = await ItemCodeMigrator.ReadRowsAsync(connection, headerSql, after, null, pageSize, cancellationToken).ConfigureAwait(false);
            if (rows.Count == 0) yield break;

            // Headers are built first with empty child lists, and LoadChildrenAsync fills those
            // lists before any document is yielded.
            var page = rows.Select(row => new LegacySentInvoice { Header = ToHeader(row) }).ToList();
            // Headers on this page that share an internalID share one owner list, so each child
            // row is attached to all of them. Example: uuids U1 and U2 with internalID I7 both
            // receive every SysDocTrn row of I7. Matching is ordinal, so internalIDs that differ
            // only in case form separate groups.
            var byInternalId = page.GroupBy(d => d.Header.InternalId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // The last uuid bounds the child queries and becomes the next page's @after.
            var last = page[^1].Header.Uuid;
            // Children are loaded before the page is yielded, so Transform receives each document
            // with its children attached.
            await LoadChildrenAsync(connection, byInternalId, after, last, cancellationToken).ConfigureAwait(false);

            foreach (var invoice in page)
                yield return invoice;
            after = last;
        }
    }

    /// <summary>
    /// Maps a SysDoc row to a header. Text cells go through AsString and amounts through AsDecimal.
    /// dateTimeIssued stays a nullable decimal for DecodeIssueDate, and ComID and BrnID stay
    /// nullable integers for the organisation mapping. The cancel and reject request dates are kept
    /// as text.
    /// </summary>
    private static SysDocHeader ToHeader(Dictionary<string, object?> row)
    {
        string S(string column) => LegacyCellValue.AsString(row.GetValueOrDefault(column));
        decimal D(string column) => LegacyCellValue.AsDecimal(row.GetValueOrDefault(column));
        return new SysDocHeader
        {
            InternalId = S("internalID"),
            DateTimeIssued = LegacyCellValue.AsDecimalOrNull(row.GetValueOrDefault("dateTimeIssued")),
            ComId = LegacyCellValue.AsInt32OrNull(row.GetValueOrDefault("ComID")),
            BrnId = LegacyCellValue.AsInt32OrNull(row.GetValueOrDefault("BrnID")),
            ReferencesUuid = S("referencesUUID"),
            ReceiverName = S("receiverName"),
            ReceiverId = S("receiverId"),
            Type = S("type"),
            DocumentType = S("documentType"),
            DocumentTypeVersion = S("documentTypeVersion"),
            TaxpayerActivityCode = S("taxpayerActivityCode"),
            TotalDiscountAmount = D("totalDiscountAmount"),
            TotalSalesAmount = D("totalSalesAmount"),
            NetAmount = D("netAmount"),
            TaxTotals = D("taxTotals"),
            ExtraDiscountAmount = D("extraDiscountAmount"),
            TotalItemsDiscountAmount = D("totalItemsDiscountAmount"),
            TotalAmount = D("totalAmount"),
            Country = S("country"),
            Governate = S("governate"),
            RegionCity = S("regionCity"),
            Street = S("street"),
            BuildingNumber = S("buildingNumber"),
            PostalCode = S("postalCode"),
            Floor = S("floor"),
            Room = S("room"),
            Landmark = S("landmark"),
            AdditionalInformation = S("additionalInformation"),
            SubmissionId = S("submissionUUID"),
            Uuid = S("uuid"),
            LongId = S("longId"),
            HashKey = S("hashKey"),
            JsonSerialize = S("jsonSerialize"),
            IsSuccess = S("IsSuccess"),
            IsValid = S("IsValid"),
            TransformationStatus = S("transformationStatus"),
            StatusId = S("statusId"),
            DocumentStatusReason = S("documentStatusReason"),
            CancelRequestDate = S("cancelRequestDate"),
            RejectRequestDate = S("rejectRequestDate"),
            CancelRequestDelayedDate = S("cancelRequestDelayedDate"),
            RejectRequestDelayedDate = S("rejectRequestDelayedDate"),
            DeclineCancelRequestDate = S("declineCancelRequestDate"),
            DeclineRejectRequestDate = S("declineRejectRequestDate"),
            CanbeCancelledUntil = S("canbeCancelledUntil"),
            CanbeRejectedUntil = S("canbeRejectedUntil"),
            Notes = S("Notes"),
            PurchaseOrderReference = S("purchaseOrderReference"),
            PurchaseOrderDescription = S("purchaseOrderDescription"),
            SalesOrderReference = S("salesOrderReference"),
            SalesOrderDescription = S("salesOrderDescription"),
            ProformaInvoiceNumber = S("proformaInvoiceNumber"),
            Pdfen = LegacyCellValue.AsBoolean(row.GetValueOrDefault("PDFEN")),
            Pdfar = LegacyCellValue.AsBoolean(row.GetValueOrDefault("PDFAR")),
        };
    }

    /// <summary>
    /// One query per child table, bounded by the headers of the page's uuid range; rows whose key names no header
    /// of this page are dropped.
    /// </summary>
    private static async Task LoadChildrenAsync(
        SqlConnection connection,
        Dictionary<string, List<LegacySentInvoice>> byInternalId,
        string after,
        string last,
        CancellationToken cancellationToken)
    {
        // Each child query selects rows whose key equals the internalID of any SysDoc header with
        // a uuid in (@after, last]. That subquery has no date or organisation filter, so it can
        // return rows of headers the page query left out; the TryGetValue checks below drop them.
        // A child of an internalID whose headers fall on two pages is read with each page and
        // attached to that page's headers.
        async Task<List<Dictionary<string, object?>>> ReadAsync(string table, string keyColumn, string orderBy) =>
            await ItemCodeMigrator.ReadRowsAsync(connection, $"""
                SELECT x.* FROM dbo.{table} AS x
                WHERE  EXISTS (SELECT 1 FROM dbo.SysDoc AS h
                               WHERE h.internalID = x.{keyColumn} AND h.uuid > @after AND h.uuid <= @last){orderBy};
                """, after, last, 0, cancellationToken).ConfigureAwait(false);
        string S(Dictionary<string, object?> row, string column) => LegacyCellValue.AsString(row.GetValueOrDefault(column));
        decimal D(Dictionary<string, object?> row, string column) => LegacyCellValue.AsDecimal(row.GetValueOrDefault(column));

        // Only lines are ordered, by internalID and then internalCode. Within an invoice, lines
        // therefore arrive in internalCode order, and that order decides the occurrence numbers
        // WriteLines assigns.
        foreach (var row in await ReadAsync("SysDocTrn", "internalID", " ORDER BY x.internalID, x.internalCode").ConfigureAwait(false))
        {
            // A row whose internalID has no group on this page is skipped.
            if (!byInternalId.TryGetValue(S(row, "internalID"), out var owners)) continue;
            var line = new SysDocLine
            {
                InternalId = S(row, "internalID"),
                InternalCode = S(row, "internalCode"),
                ItemCode = S(row, "itemCode"),
                Description = S(row, "description"),
                ItemType = S(row, "itemType"),
                UnitType = S(row, "unitType"),
                Quantity = D(row, "quantity"),
                SalesTotal = D(row, "salesTotal"),
                Total = D(row, "total"),
                TotalTaxableFees = D(row, "totalTaxableFees"),
                ValueDifference = D(row, "valueDifference"),
                NetTotal = D(row, "netTotal"),
                ItemsDiscount = D(row, "itemsDiscount"),
                Dscrate = D(row, "dscrate"),
                Dscamount = D(row, "dscamount"),
                UntvalcurrencySold = S(row, "untvalcurrencySold"),
                UntvalamountSold = D(row, "untvalamountSold"),
                UntvalamountEgp = D(row, "untvalamountEGP"),
                CurrencyExchangeRate = D(row, "currencyExchangeRate"),
            };
            // The same SysDocLine instance is added to every owner, so all headers sharing the
            // internalID hold references to one object.
            foreach (var owner in owners) owner.Lines.Add(line);
        }

        // Header taxes name their header's internal id in internalCode.
        foreach (var row in await ReadAsync("SysDocTax", "internalCode", string.Empty).ConfigureAwait(false))
        {
            var key = S(row, "internalCode");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            // Header taxes carry no line code; the key kept with the tax is the header's
            // internalID.
            var tax = new LegacyHeaderTax(key, S(row, "taxType"), D(row, "amount"), S(row, "Desc_en"), S(row, "Desc_ar"));
            foreach (var owner in owners) owner.Taxes.Add(tax);
        }

        // The row is read with "internalID" while the SQL names internalid. The row dictionary
        // ignores case, so the read finds the column under either spelling.
        foreach (var row in await ReadAsync("SysDocTrnTax", "internalid", string.Empty).ConfigureAwait(false))
        {
            var key = S(row, "internalID");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            // The tax's internalCode names its line and becomes LineCode, which WriteLineTaxes
            // joins on.
            var tax = new LegacyLineTax(key, S(row, "internalCode"), S(row, "taxType"), S(row, "subType"),
                D(row, "amount"), D(row, "rate"), S(row, "Desc_en"), S(row, "Desc_ar"));
            foreach (var owner in owners) owner.LineTaxes.Add(tax);
        }

        foreach (var row in await ReadAsync("SysDocErrors", "internalID", string.Empty).ConfigureAwait(false))
        {
            var key = S(row, "internalID");
            if (!byInternalId.TryGetValue(key, out var owners)) continue;
            var uuid = S(row, "uuid");
            var error = new LegacyDocumentError(key, uuid, S(row, "K"), S(row, "V"));
            // An error naming one owner's uuid goes to that owner only; otherwise to every owner of the internalID.
            var owner = owners.FirstOrDefault(d => uuid.Length > 0 && string.Equals(d.Header.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            if (owner is not null) owner.Errors.Add(error);
            else foreach (var candidate in owners) candidate.Errors.Add(error);
        }
    }

    /// <summary>
    /// Returns null, after recording an error issue, when the uuid, the company, the issue date or a line's item
    /// code is missing. Otherwise it writes the header and all child rows and returns the invoice id.
    /// </summary>
    protected override Guid? Transform(MigrationRunContext context, LegacySentInvoice document, BatchBuffers buffers)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(buffers);

        var header = document.Header;
        var uuid = header.Uuid;
        // Checks run in the order uuid, company, issue date. The first failure records one issue
        // and rejects the document, so later checks are not reported for it.
        if (string.IsNullOrWhiteSpace(uuid))
        {
            context.Issues.Add(new MigrationIssue(Module, "SysDoc", header.InternalId, "uuid", MigrationIssue.Rules.MissingKey,
                "The sent invoice has no UUID, so it has no natural key to migrate under.", IssueSeverity.Error));
            return null;
        }

        // Only the company must map; the branch is looked up later without a check.
        var companyId = context.Organisations.Company(header.ComId);
        if (companyId is null)
        {
            context.Issues.Add(new MigrationIssue(Module, "SysDoc", uuid, "ComID", MigrationIssue.Rules.UnmappedOrganisation,
                $"Legacy company {header.ComId} is not mapped to a target company.", IssueSeverity.Error));
            return null;
        }

        // Both the numeric dateTimeIssued and the stored JSON payload are passed to
        // DecodeIssueDate. The decoded date then serves as the audit stamp of every row written
        // for this document.
        var issued = context.Dates.DecodeIssueDate(header.DateTimeIssued, header.JsonSerialize, "dateTimeIssued");
        if (!issued.HasValue)
        {
            context.Issues.Add(new MigrationIssue(Module, "SysDoc", uuid, "dateTimeIssued", MigrationIssue.Rules.UnparseableDate,
                "Neither the numeric date nor the stored ETA payload yielded a usable issue date.", IssueSeverity.Error));
            return null;
        }

        // The invoice id is derived from the uuid alone, and every child row references it through
        // InvoiceId.
        var invoiceId = context.IdFor(InvoiceEntity, uuid);
        // The status is mapped from several header fields together. The mapped value goes to
        // Status, and the raw StatusId is written beside it.
        var status = context.Statuses.Map(new LegacyStatusInput(
            header.StatusId, header.IsValid, uuid, header.LongId, header.CancelRequestDate, header.SubmissionId));

        // WriteHeader receives the company id unwrapped, while WriteLines receives it as nullable
        // for ItemCodeResolver.
        WriteHeader(context, buffers, header, invoiceId, companyId.Value, issued.Value, status);
        var lineIds = WriteLines(context, buffers, header, invoiceId, companyId, document.Lines, issued.Value);
        if (lineIds is null)
        {
            // An unresolved item code rejects the whole invoice, as for receipts.
            return null;
        }

        // Line taxes need the line ids from WriteLines, so they are written after the lines.
        WriteHeaderTaxes(context, buffers, header, invoiceId, document.Taxes, issued.Value);
        WriteLineTaxes(context, buffers, header, invoiceId, document.LineTaxes, lineIds, issued.Value);
        WriteErrors(context, buffers, header, invoiceId, document.Errors, issued.Value);
        return invoiceId;
    }

    private static void WriteHeader(
        MigrationRunContext context, BatchBuffers buffers, SysDocHeader header, Guid invoiceId, Guid companyId,
        DateTimeOffset issued, string? status)
    {
        var buffer = buffers["invoices"];
        buffer.BeginRow("SysDoc", header.Uuid);
        buffer.SetGuid("Id", invoiceId);
        buffer.SetGuid("CompanyCodeId", companyId);
        // The branch is not checked: whatever Branch returns for BrnID is written.
        buffer.SetGuid("BrancheId", context.Organisations.Branch(header.BrnId));
        buffer.SetString("Uuid", header.Uuid);
        buffer.SetString("InternalId", header.InternalId);
        buffer.SetDate("DateTimeIssued", issued);
        buffer.SetString("SubmissionId", header.SubmissionId);
        buffer.SetString("LongId", header.LongId);
        buffer.SetString("HashKey", header.HashKey);
        buffer.SetString("ReferencesUuid", header.ReferencesUuid);
        buffer.SetString("ReceiverName", header.ReceiverName);
        buffer.SetString("ReceiverId", header.ReceiverId);
        buffer.SetString("Type", header.Type);
        buffer.SetString("DocumentType", header.DocumentType);
        buffer.SetString("DocumentTypeVersion", header.DocumentTypeVersion);
        buffer.SetString("TaxpayerActivityCode", header.TaxpayerActivityCode);
        buffer.SetDecimal("TotalDiscountAmount", header.TotalDiscountAmount);
        buffer.SetDecimal("TotalSalesAmount", header.TotalSalesAmount);
        buffer.SetDecimal("NetAmount", header.NetAmount);
        buffer.SetDecimal("TaxTotals", header.TaxTotals);
        buffer.SetDecimal("ExtraDiscountAmount", header.ExtraDiscountAmount);
        buffer.SetDecimal("TotalItemsDiscountAmount", header.TotalItemsDiscountAmount);
        buffer.SetDecimal("TotalAmount", header.TotalAmount);
        buffer.SetString("Country", header.Country);
        buffer.SetString("Governate", header.Governate);
        buffer.SetString("RegionCity", header.RegionCity);
        buffer.SetString("Street", header.Street);
        buffer.SetString("BuildingNumber", header.BuildingNumber);
        buffer.SetString("PostalCode", header.PostalCode);
        buffer.SetString("Floor", header.Floor);
        buffer.SetString("Room", header.Room);
        buffer.SetString("Landmark", header.Landmark);
        buffer.SetString("AdditionalInformation", header.AdditionalInformation);
        // The raw JSON payload is copied unchanged, alongside the issue date decoded from it.
        buffer.SetString("JsonSerialize", header.JsonSerialize);
        buffer.SetString("IsSuccess", header.IsSuccess);
        buffer.SetString("IsValid", header.IsValid);
        buffer.SetString("TransformationStatus", header.TransformationStatus);
        buffer.SetString("Status", status);
        buffer.SetString("StatusId", header.StatusId);
        buffer.SetString("DocumentStatusReason", header.DocumentStatusReason);
        buffer.SetString("CancelRequestDate", header.CancelRequestDate);
        buffer.SetString("RejectRequestDate", header.RejectRequestDate);
        buffer.SetString("CancelRequestDelayedDate", header.CancelRequestDelayedDate);
        buffer.SetString("RejectRequestDelayedDate", header.RejectRequestDelayedDate);
        buffer.SetString("DeclineCancelRequestDate", header.DeclineCancelRequestDate);
        buffer.SetString("DeclineRejectRequestDate", header.DeclineRejectRequestDate);
        buffer.SetString("CanbeCancelledUntil", header.CanbeCancelledUntil);
        buffer.SetString("CanbeRejectedUntil", header.CanbeRejectedUntil);
        buffer.SetString("Notes", header.Notes);
        buffer.SetString("PurchaseOrderReference", header.PurchaseOrderReference);
        buffer.SetString("PurchaseOrderDescription", header.PurchaseOrderDescription);
        buffer.SetString("SalesOrderReference", header.SalesOrderReference);
        buffer.SetString("SalesOrderDescription", header.SalesOrderDescription);
        buffer.SetString("ProformaInvoiceNumber", header.ProformaInvoiceNumber);
        buffer.SetBool("Pdfen", header.Pdfen);
        buffer.SetBool("Pdfar", header.Pdfar);
        // Audit fields take the issue date, not the run time.
        buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
        buffer.FinishRow();
    }

    /// <summary>Null when a line's item code does not resolve; otherwise line code to line id.</summary>
    private Dictionary<string, Guid>? WriteLines(
        MigrationRunContext context, BatchBuffers buffers, SysDocHeader header, Guid invoiceId, Guid? companyId,
        List<SysDocLine> lines, DateTimeOffset issued)
    {
        var buffer = buffers["lines"];
        var codes = buffers["egCodes"];
        // lineIds ignores case and keeps the last id per internalCode, while occurrences counts
        // codes ordinally. Example: lines coded "1", "2", "1" on U1 get keys U1|1, U1|2 and
        // U1|1|2. lineIds["1"] ends as the id of U1|1|2, so line taxes for code 1 join that row.
        var lineIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // The resolver receives the raw item code and the line description and returns,
            // through itemCode, the code written on the line. A null id means the code did not
            // resolve, and WriteLines returns null at once.
            var egCodeId = ItemCodeResolver.Resolve(context, Module, "SysDocTrn", header.Uuid, line.ItemCode, companyId, codes, line.Description, out var itemCode);
            if (egCodeId is null) return null;

            // A code repeated on the invoice (the lines of every header sharing its internalID are
            // attached) adds its occurrence, e.g. "U1|3|2", so each row keeps its own Id.
            var occurrence = occurrences[line.InternalCode] = occurrences.GetValueOrDefault(line.InternalCode) + 1;
            var entityKey = header.Uuid + '|' + line.InternalCode + (occurrence > 1 ? "|" + occurrence : string.Empty);
            var lineId = context.IdFor(LineEntity, entityKey);
            lineIds[line.InternalCode] = lineId;
            buffer.BeginRow("SysDocTrn", entityKey);
            buffer.SetGuid("Id", lineId);
            buffer.SetGuid("InvoiceId", invoiceId);
            buffer.SetGuid("EGCodeId", egCodeId);
            buffer.SetString("InternalId", header.InternalId);
            // InternalIdnumberLines and InternalCode both receive the line's internalCode.
            buffer.SetString("InternalIdnumberLines", line.InternalCode);
            buffer.SetString("InternalCode", line.InternalCode);
            buffer.SetString("ItemCode", itemCode);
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

    private static void WriteHeaderTaxes(
        MigrationRunContext context, BatchBuffers buffers, SysDocHeader header, Guid invoiceId,
        List<LegacyHeaderTax> taxes, DateTimeOffset issued)
    {
        var buffer = buffers["headerTaxes"];
        // The ordinal counts every header tax of the document, not each type separately. Two T1
        // taxes on U1 get keys U1|T1|1 and U1|T1|2, and a following T2 gets U1|T2|3.
        var ordinal = 0;
        foreach (var tax in taxes)
        {
            var entityKey = $"{header.Uuid}|{tax.TaxType}|{++ordinal}";
            buffer.BeginRow("SysDocTax", entityKey);
            buffer.SetGuid("Id", context.IdFor(HeaderTaxEntity, entityKey));
            buffer.SetGuid("InvoiceId", invoiceId);
            buffer.SetString("InternalId", header.InternalId);
            buffer.SetDecimal("Amount", tax.Amount);
            buffer.SetString("TaxType", tax.TaxType);
            buffer.SetString("DescEn", tax.DescEn);
            buffer.SetString("DescAr", tax.DescAr);
            buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
            buffer.FinishRow();
        }
    }

    /// <summary>
    /// This method is an instance method only because issues are recorded under this module's
    /// Module.
    /// </summary>
    private void WriteLineTaxes(
        MigrationRunContext context, BatchBuffers buffers, SysDocHeader header, Guid invoiceId,
        List<LegacyLineTax> taxes, Dictionary<string, Guid> lineIds, DateTimeOffset issued)
    {
        var buffer = buffers["lineTaxes"];
        var ordinal = 0;
        foreach (var tax in taxes)
        {
            // The join looks up the tax's line code among the ids from WriteLines.
            // context.Options.OrphanLineTax decides how a code without an exact match is handled.
            var join = LineTaxJoiner.Resolve(tax.LineCode, lineIds, context.Options.OrphanLineTax);
            // Any non-exact join is reported as a warning. A matched one is still written, with
            // the line id the joiner chose; an unmatched one is dropped.
            if (join.Kind != LineTaxJoinKind.Exact)
            {
                context.Issues.Add(new MigrationIssue(Module, "SysDocTrnTax", header.Uuid, "internalCode",
                    MigrationIssue.Rules.OrphanLineTax, LineTaxJoiner.Describe(join, tax.LineCode, lineIds.Count), IssueSeverity.Warning));
                if (!join.IsMatched) continue;
            }

            // The ordinal advances only for written taxes, so a dropped orphan leaves no gap in
            // the numbering.
            var entityKey = $"{header.Uuid}|{tax.LineCode}|{tax.TaxType}|{tax.SubType}|{++ordinal}";
            buffer.BeginRow("SysDocTrnTax", entityKey);
            buffer.SetGuid("Id", context.IdFor(LineTaxEntity, entityKey));
            buffer.SetGuid("InvoiceTransactionId", join.LineId);
            buffer.SetGuid("InvoiceId", invoiceId);
            buffer.SetString("InternalId", header.InternalId);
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

    private static void WriteErrors(
        MigrationRunContext context, BatchBuffers buffers, SysDocHeader header, Guid invoiceId,
        List<LegacyDocumentError> errors, DateTimeOffset issued)
    {
        var buffer = buffers["errors"];
        var ordinal = 0;
        foreach (var error in errors)
        {
            // Errors are numbered per document in the order they were attached. An error attached
            // to several headers sharing an internalID gets a key under each header's uuid.
            var entityKey = $"{header.Uuid}|{++ordinal}";
            buffer.BeginRow("SysDocErrors", entityKey);
            buffer.SetGuid("Id", context.IdFor(ErrorEntity, entityKey));
            buffer.SetGuid("InvoiceId", invoiceId);
            buffer.SetString("InternalId", header.InternalId);
            // As for received invoices, the error's Type is the header's document type.
            buffer.SetString("Type", header.DocumentType);
            // The error's own uuid is written. When the error went to every owner, it may be blank
            // or name another header.
            buffer.SetString("Uuid", error.Uuid);
            buffer.SetString("K", error.Key);
            buffer.SetString("V", error.Value);
            buffer.StampAudit(context.TenantId, context.MigrationUserId, issued);
            buffer.FinishRow();
        }
    }
}
