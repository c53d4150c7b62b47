/*
 * Binds third-party invoice, receipt and item JSON onto plain classes that hold no logic, so all
 * behaviour comes from System.Text.Json attributes and initializers. Decimal amounts accept either
 * JSON numbers or numeric strings, so both 12.50 and "12.50" read as 12.50m. Each of the three
 * top-level document classes gathers JSON properties it does not model into an extension-data
 * dictionary, which the serializer writes back out as properties when the object is serialized
 * again. The seller, buyer, contractor and beneficiary blocks hang off the receipt document, tax
 * totals hang off both invoice and receipt, and their line collections start empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

/// <summary>
/// Both values stay null when the block or either property is missing from the payload.
/// </summary>
public sealed class ThirdPartyReceiptDocumentType
{
    public string? ReceiptType { get; init; }

    public string? TypeVersion { get; init; }
}

public sealed class ThirdPartyReceiptSeller
{
    public string? Rin { get; init; }

    public string? CompanyTradeName { get; init; }

    public string? BranchCode { get; init; }

    public ThirdPartyAddress? BranchAddress { get; init; }

    public string? DeviceSerialNumber { get; init; }

    public string? SyndicateLicenseNumber { get; init; }

    public string? ActivityCode { get; init; }
}

public sealed class ThirdPartyReceiptBuyer
{
    public string? Type { get; init; }

    public string? Id { get; init; }

    public string? Name { get; init; }

    public string? MobileNumber { get; init; }

    public string? PaymentNumber { get; init; }
}

/// <summary>
/// Amount and Rate are non-nullable, so a missing property reads as 0m and cannot be told apart
/// from an explicit zero.
/// </summary>
public sealed class ThirdPartyReceiptContractor
{
    public string? Name { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Amount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Rate { get; init; }
}

public sealed class ThirdPartyReceiptBeneficiary
{
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Amount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Rate { get; init; }
}

/// <summary>
/// Amount reads as 0m when the property is absent, so an empty tax entry still contributes zero to
/// any sum over TaxTotals.
/// </summary>
public sealed class ThirdPartyTaxTotal
{
    public string? TaxType { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Amount { get; init; }
}

/// <summary>
/// Every amount here is a non-nullable decimal, so any figure absent from the payload reads as 0m
/// rather than failing deserialization.
/// </summary>
public sealed class ThirdPartyInvoiceDocument
{
    public string? DocumentType { get; init; }

    public string? DocumentTypeVersion { get; init; }

    public DateTimeOffset? DateTimeIssued { get; init; }

    public string? TaxpayerActivityCode { get; init; }

    public string? InternalId { get; init; }

    public string? PurchaseOrderReference { get; init; }

    public string? PurchaseOrderDescription { get; init; }

    public string? SalesOrderReference { get; init; }

    public string? SalesOrderDescription { get; init; }

    public string? ProformaInvoiceNumber { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalSalesAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalDiscountAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal NetAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal ExtraDiscountAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalItemsDiscountAmount { get; init; }

    public ThirdPartyParty? Issuer { get; init; }

    public ThirdPartyParty? Receiver { get; init; }

    /// <summary>
    /// Starting as an empty list means a payload without this array leaves a usable, empty
    /// collection instead of null.
    /// </summary>
    public List<ThirdPartyDocumentLine> InvoiceLines { get; init; } = [];

    public List<ThirdPartyTaxTotal> TaxTotals { get; init; } = [];

    /// <summary>
    /// Receives every JSON property that matches no member above, keyed by its JSON name; it stays
    /// null until the serializer meets the first such property and creates the dictionary.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class ThirdPartyReceiptDocument
{
    public ThirdPartyReceiptHeader? Header { get; init; }

    /// <summary>
    /// The explicit name binds the documentType JSON key to this nested object, so a payload
    /// carrying a plain string under that key fails with a JsonException.
    /// </summary>
    [JsonPropertyName("documentType")]
    public ThirdPartyReceiptDocumentType? DocumentTypeBlock { get; init; }

    public ThirdPartyReceiptSeller? Seller { get; init; }

    public ThirdPartyReceiptBuyer? Buyer { get; init; }

    public List<ThirdPartyDocumentLine> ItemData { get; init; } = [];

    /// <summary>
    /// Nullable so a missing total stays null, unlike the non-nullable TotalSalesAmount below; a
    /// receipt carrying only a TotalSalesAmount of "100" yields TotalSales null and
    /// TotalSalesAmount 100m.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal? TotalSales { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal? TotalCommercialDiscount { get; init; }

    /// <summary>
    /// Absent discount data leaves this empty list in place, so callers can iterate without a null
    /// check.
    /// </summary>
    public List<ThirdPartyAmountEntry> ExtraReceiptDiscountData { get; init; } = [];

    public ThirdPartyReceiptContractor? Contractor { get; init; }

    public ThirdPartyReceiptBeneficiary? Beneficiary { get; init; }

    public string? ReceiptType { get; init; }

    public string? TypeVersion { get; init; }

    public DateTimeOffset? DateTimeIssued { get; init; }

    public string? TaxpayerActivityCode { get; init; }

    public string? ReceiptNumber { get; init; }

    public string? InternalId { get; init; }

    public string? PosSerialNumber { get; init; }

    public string? BranchCode { get; init; }

    public string? PaymentMethod { get; init; }

    public string? SourceReceiptId { get; init; }

    public string? OriginalReceiptReference { get; init; }

    public string? PreviousUuid { get; init; }

    public string? ReturnReason { get; init; }

    /// <summary>
    /// These four totals default to 0m when absent, matching the invoice document's behaviour.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalSalesAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalDiscountAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal NetAmount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal TotalAmount { get; init; }

    public ThirdPartyParty? Issuer { get; init; }

    public ThirdPartyParty? Receiver { get; init; }

    public List<ThirdPartyDocumentLine> ReceiptLines { get; init; } = [];

    public List<ThirdPartyTaxTotal> TaxTotals { get; init; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// Active is a nullable bool, so a missing flag stays null rather than reading as false, and
/// CreatedAt and UpdatedAt likewise stay null when absent.
/// </summary>
public sealed class ThirdPartyItemDocument
{
    public string? ItemCode { get; init; }

    public string? InternalCode { get; init; }

    public string? Description { get; init; }

    public string? ItemType { get; init; }

    public string? UnitType { get; init; }

    public string? EgsCode { get; init; }

    public string? Gs1Code { get; init; }

    public string? Barcode { get; init; }

    public string? Category { get; init; }

    public bool? Active { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
