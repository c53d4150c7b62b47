/*
 * Plain data shapes for sent invoices read from legacy tables: a header, its lines, invoice-level
 * and line-level taxes and validation errors, which LegacySentInvoice gathers into one object. The
 * tax and error records each carry their own DocumentKey string, so they can be grouped per
 * invoice. Nothing here validates, converts or computes; values are held as given.
 */
namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>Header row from <c>SysDocHeader</c>.</summary>
public sealed class SysDocHeader
{
    /// <summary>
    /// Every string property defaults to an empty string rather than null, so an unset value reads
    /// as blank; init accessors allow setting only in an object initializer.
    /// </summary>
    public string InternalId { get; init; } = string.Empty;
    /// <summary>
    /// Held as a nullable decimal, not a DateTime; nothing in this type turns it into a date.
    /// </summary>
    public decimal? DateTimeIssued { get; init; }
    /// <summary>
    /// Company and branch ids stay nullable, unlike the amounts below, so a missing id is distinct
    /// from zero.
    /// </summary>
    public int? ComId { get; init; }
    public int? BrnId { get; init; }
    public string ReferencesUuid { get; init; } = string.Empty;
    public string ReceiverName { get; init; } = string.Empty;
    public string ReceiverId { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string DocumentType { get; init; } = string.Empty;
    public string DocumentTypeVersion { get; init; } = string.Empty;
    public string TaxpayerActivityCode { get; init; } = string.Empty;

    /// <summary>
    /// Amounts default to 0, so an unset amount cannot be told apart from a real zero; no total is
    /// checked against another or against the lines.
    /// </summary>
    public decimal TotalDiscountAmount { get; init; }
    public decimal TotalSalesAmount { get; init; }
    public decimal NetAmount { get; init; }
    public decimal TaxTotals { get; init; }
    public decimal ExtraDiscountAmount { get; init; }
    public decimal TotalItemsDiscountAmount { get; init; }
    public decimal TotalAmount { get; init; }

    public string Country { get; init; } = string.Empty;
    public string Governate { get; init; } = string.Empty;
    public string RegionCity { get; init; } = string.Empty;
    public string Street { get; init; } = string.Empty;
    public string BuildingNumber { get; init; } = string.Empty;
    public string PostalCode { get; init; } = string.Empty;
    public string Floor { get; init; } = string.Empty;
    public string Room { get; init; } = string.Empty;
    public string Landmark { get; init; } = string.Empty;
    public string AdditionalInformation { get; init; } = string.Empty;

    /// <summary>
    /// Identifiers, success and validity flags, status and every request or deadline date are kept
    /// as strings, so callers must parse them; an empty string stands for an absent value.
    /// </summary>
    public string SubmissionId { get; init; } = string.Empty;
    public string Uuid { get; init; } = string.Empty;
    public string LongId { get; init; } = string.Empty;
    public string HashKey { get; init; } = string.Empty;
    public string JsonSerialize { get; init; } = string.Empty;
    public string IsSuccess { get; init; } = string.Empty;
    public string IsValid { get; init; } = string.Empty;
    public string TransformationStatus { get; init; } = string.Empty;
    public string StatusId { get; init; } = string.Empty;
    public string DocumentStatusReason { get; init; } = string.Empty;
    public string CancelRequestDate { get; init; } = string.Empty;
    public string RejectRequestDate { get; init; } = string.Empty;
    public string CancelRequestDelayedDate { get; init; } = string.Empty;
    public string RejectRequestDelayedDate { get; init; } = string.Empty;
    public string DeclineCancelRequestDate { get; init; } = string.Empty;
    public string DeclineRejectRequestDate { get; init; } = string.Empty;
    public string CanbeCancelledUntil { get; init; } = string.Empty;
    public string CanbeRejectedUntil { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;
    public string PurchaseOrderReference { get; init; } = string.Empty;
    public string PurchaseOrderDescription { get; init; } = string.Empty;
    public string SalesOrderReference { get; init; } = string.Empty;
    public string SalesOrderDescription { get; init; } = string.Empty;
    public string ProformaInvoiceNumber { get; init; } = string.Empty;
    public bool Pdfen { get; init; }
    public bool Pdfar { get; init; }
}

/// <summary>Line row from <c>SysDocLine</c>.</summary>
public sealed class SysDocLine
{
    /// <summary>
    /// Strings default to empty and decimals to 0, as in the header; the type holds no reference to
    /// its header, so a line belongs to an invoice only through the list it sits in.
    /// </summary>
    public string InternalCode { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public string ItemCode { get; init; } = string.Empty;
    public string InternalId { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public decimal SalesTotal { get; init; }
    public decimal Total { get; init; }
    public string ItemType { get; init; } = string.Empty;
    public string UnitType { get; init; } = string.Empty;
    public decimal TotalTaxableFees { get; init; }

    public decimal ValueDifference { get; init; }
    public decimal NetTotal { get; init; }
    public decimal ItemsDiscount { get; init; }

    public decimal Dscrate { get; init; }
    public decimal Dscamount { get; init; }

    public string UntvalcurrencySold { get; init; } = string.Empty;
    public decimal UntvalamountSold { get; init; }
    public decimal UntvalamountEgp { get; init; }
    /// <summary>
    /// An unset rate reads as 0; nothing here multiplies it by UntvalamountSold or checks it
    /// against UntvalamountEgp.
    /// </summary>
    public decimal CurrencyExchangeRate { get; init; }
}

/// <summary>Invoice-level tax row from <c>HeaderTaxTotals</c> / <c>TaxSubTotals</c>.</summary>
public sealed record LegacyHeaderTax(
    string DocumentKey,
    string TaxType,
    decimal Amount,
    string DescEn,
    string DescAr);

/// <summary>Line tax row from <c>LineTaxes</c>.</summary>
public sealed record LegacyLineTax(
    string DocumentKey,
    string LineCode,
    string TaxType,
    string SubType,
    decimal Amount,
    decimal Rate,
    string DescEn,
    string DescAr);

/// <summary>Validation error row from <c>ValidationSteps</c> (non-basic).</summary>
public sealed record LegacyDocumentError(
    string DocumentKey,
    string Uuid,
    string Key,
    string Value);

/// <summary>Fully resolved sent invoice ready for SQL bulk copy.</summary>
public sealed class LegacySentInvoice
{
    /// <summary>
    /// Being required, Header must be set in every object initializer or the code does not compile.
    /// </summary>
    public required SysDocHeader Header { get; init; }
    /// <summary>
    /// Each list starts empty; the properties are init-only but the lists stay mutable, so items
    /// can be added after construction.
    /// </summary>
    public List<SysDocLine> Lines { get; init; } = [];
    public List<LegacyHeaderTax> Taxes { get; init; } = [];
    public List<LegacyLineTax> LineTaxes { get; init; } = [];
    public List<LegacyDocumentError> Errors { get; init; } = [];
}
