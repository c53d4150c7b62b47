/*
 * Plain init-only shapes that System.Text.Json fills from a vendor payload and that the translator
 * only reads. Where AllowReadingFromString applies, numbers sent as JSON strings such as "12.50"
 * deserialize as well. An absent number stays 0 unless its member is nullable.
 */
using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

// The parts of a vendor document, with the members the translator carries into the legacy records.

public sealed class ThirdPartyAddress
{
    public string? Country { get; init; }
    public string? Governate { get; init; }
    public string? RegionCity { get; init; }
    public string? Street { get; init; }
    public string? BuildingNumber { get; init; }
    public string? PostalCode { get; init; }
    public string? Floor { get; init; }
    public string? Room { get; init; }
    public string? Landmark { get; init; }
    public string? AdditionalInformation { get; init; }
}

public sealed class ThirdPartyParty
{
    public string? Type { get; init; }
    public string? Id { get; init; }
    public string? Name { get; init; }
    public string? MobileNumber { get; init; }
    public ThirdPartyAddress? Address { get; init; }
}

/// <summary>One entry of an amount list: a discount, or a line tax (with its type and sub-type).</summary>
public sealed class ThirdPartyAmountEntry
{
    public string? TaxType { get; init; }
    public string? SubType { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// The setting is applied per property here, so in this class only Amount and Rate accept
    /// quoted numbers.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Amount { get; init; }

    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal Rate { get; init; }
}

/// <summary>
/// Applied at class level, the setting covers every numeric member: AmountSold, AmountEgp and
/// CurrencyExchangeRate.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class ThirdPartyUnitValue
{
    public string? CurrencySold { get; init; }
    public decimal AmountSold { get; init; }
    public decimal AmountEgp { get; init; }
    public decimal CurrencyExchangeRate { get; init; }
}

/// <summary>
/// An invoice or receipt line. The <c>Component*</c> totals are the vendor's fee snapshot read by
/// <see cref="ThirdPartyLineFees"/>; a line without them keeps its own <see cref="TotalTaxableFees"/>.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class ThirdPartyDocumentLine
{
    public string? InternalCode { get; init; }
    public string? Description { get; init; }
    public string? ItemType { get; init; }
    public string? ItemCode { get; init; }
    public string? UnitType { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal NetSale { get; init; }
    public decimal TotalSale { get; init; }
    public decimal SalesTotal { get; init; }
    public decimal NetTotal { get; init; }
    public decimal Total { get; init; }
    public decimal ItemsDiscount { get; init; }
    public decimal ValueDifference { get; init; }
    public decimal TotalTaxableFees { get; init; }
    /// <summary>
    /// The translator treats exactly 0, including an absent value, as a line with no component
    /// snapshot. It then uses TotalTaxableFees instead.
    /// </summary>
    public decimal ComponentTotalFees { get; init; }
    public decimal ComponentNetTotalAmountIncludingVat { get; init; }
    public decimal ComponentTotalAmountIncludingVat { get; init; }
    public decimal ComponentTotalDiscountAmount { get; init; }
    public decimal ComponentTotalValueDifference { get; init; }
    /// <summary>
    /// When this is null, the translator writes 0 for every amount and an empty currency.
    /// </summary>
    public ThirdPartyUnitValue? UnitValue { get; init; }
    public ThirdPartyAmountEntry? Discount { get; init; }
    /// <summary>
    /// These lists start empty, so a line whose JSON omits them sums to 0 and yields no taxes.
    /// </summary>
    public List<ThirdPartyAmountEntry> CommercialDiscountData { get; init; } = [];
    public List<ThirdPartyAmountEntry> ItemDiscountData { get; init; } = [];
    public List<ThirdPartyAmountEntry> TaxableItems { get; init; } = [];
}

/// <summary>
/// Quoted numbers are accepted for every numeric member of the receipt header.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class ThirdPartyReceiptHeader
{
    public DateTimeOffset? DateTimeIssued { get; init; }
    public string? ReceiptNumber { get; init; }
    public string? Uuid { get; init; }
    public string? PreviousUuid { get; init; }
    public string? ReferenceOldUuid { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// These decimals are nullable, so a missing exchange rate or weight reaches the receipt header
    /// as null rather than 0.
    /// </summary>
    public decimal? ExchangeRate { get; init; }
    public string? SOrderNameCode { get; init; }
    public string? OrderdeliveryMode { get; init; }
    public decimal? GrossWeight { get; init; }
    public decimal? NetWeight { get; init; }
}
