/*
 * Maps one vendor JSON payload to the legacy record that the matching module's migrator consumes.
 * Translate deserializes the payload into the module's document type through Read, then hands it
 * to one builder per module. Receipts and received invoices build case-insensitive column
 * dictionaries, sent invoices build a typed SysDocHeader, and item codes build a positional
 * LegacyItemCode. Both invoice builders share AddLines for lines, line taxes and header taxes, and
 * the receipt builder follows the same pattern with its own line types. OrgId, HeaderTaxes, Fees
 * and AddAddress are shared helpers, so every builder gets the same defaults and fallbacks.
 */
using System.Globalization;
using System.Text.Json;
using CalbeLor.LegacyMigrator.Core.Adapters;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Migrators;

namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

/// <summary>
/// Turns a vendor document into the legacy record its module's migrator takes, under the legacy column
/// names the migrators read. The raw document becomes the stored payload (<c>jsonSerialize</c>), the
/// record's key is the invoice uuid or the fallback receipt number, and organisation ids the document
/// does not carry (<c>comId</c>, <c>brnId</c>, <c>posId</c>) come from the settings' defaults.
/// </summary>
public static class ThirdPartyDocumentTranslator
{
    /// <summary>
    /// The result is typed object, so the caller must know which record type each module yields:
    /// LegacyReceipt, LegacyReceivedInvoice, LegacySentInvoice or LegacyItemCode. Both invoice
    /// modules read the same document type. Any other module throws ArgumentOutOfRangeException,
    /// and its payload is never read.
    /// </summary>
    public static object Translate(MigrationModule module, ThirdPartyApiMigrationRecord record, ThirdPartyApiSourceSettings settings) => module switch
    {
        MigrationModule.Receipts => Receipt(record, Read<ThirdPartyReceiptDocument>(record), settings),
        MigrationModule.ReceivedInvoices => ReceivedInvoice(record, Read<ThirdPartyInvoiceDocument>(record), settings),
        MigrationModule.SentInvoices => SentInvoice(record, Read<ThirdPartyInvoiceDocument>(record), settings),
        MigrationModule.ItemCodes => ItemCode(record, Read<ThirdPartyItemDocument>(record), settings),
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    private static LegacyReceipt Receipt(ThirdPartyApiMigrationRecord record, ThirdPartyReceiptDocument doc, ThirdPartyApiSourceSettings settings)
    {
        var head = doc.Header;
        var seller = doc.Seller;
        var buyer = doc.Buyer;
        // The receipt number falls back from the header block to the top-level field and then to
        // the record's source key. The same value keys every line, line tax and header tax built
        // below.
        var number = head?.ReceiptNumber ?? doc.ReceiptNumber ?? record.SourceKey;
        // Vendors put receipt lines under either ItemData or ReceiptLines. A non-empty ItemData
        // wins; otherwise ReceiptLines is used even when it is empty too, which gives a receipt
        // with no lines.
        var lines = doc.ItemData.Count > 0 ? doc.ItemData : doc.ReceiptLines;
        // Case-insensitive keys let a migrator look up "comid" or "ComID" alike. Each field
        // prefers the nested Header, Seller, Buyer or DocumentTypeBlock value and falls back to
        // the flat top-level, Issuer or Receiver field. A value missing from both stays as a null
        // entry, because this builder does not strip nulls. Summed fields add up amount entries:
        // two lines with item discounts [5, 2.5] and [1] give totalItemsDiscount 8.5, and
        // feesAmount adds Fees over every line.
        var header = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["receiptNumber"] = number,
            ["ComID"] = OrgId(doc.ExtensionData, "comId", settings.DefaultComId),
            ["BrnID"] = OrgId(doc.ExtensionData, "brnId", settings.DefaultBrnId),
            ["PosID"] = OrgId(doc.ExtensionData, "posId", settings.DefaultPosId),
            ["jsonSerialize"] = record.Payload.GetRawText(),
            ["uuid"] = head?.Uuid,
            ["previousUUID"] = head?.PreviousUuid ?? doc.PreviousUuid,
            ["referenceOldUUID"] = head?.ReferenceOldUuid ?? doc.OriginalReceiptReference,
            ["currency"] = head?.Currency,
            ["exchangeRate"] = head?.ExchangeRate,
            ["sOrderNameCode"] = head?.SOrderNameCode,
            ["orderdeliveryMode"] = head?.OrderdeliveryMode,
            ["grossWeight"] = head?.GrossWeight,
            ["netWeight"] = head?.NetWeight,
            ["receiptType"] = doc.DocumentTypeBlock?.ReceiptType ?? doc.ReceiptType,
            ["typeVersion"] = doc.DocumentTypeBlock?.TypeVersion ?? doc.TypeVersion,
            ["rin"] = seller?.Rin ?? doc.Issuer?.Id,
            ["companyTradeName"] = seller?.CompanyTradeName ?? doc.Issuer?.Name,
            ["branchCode"] = seller?.BranchCode ?? doc.BranchCode,
            ["deviceSerialNumber"] = seller?.DeviceSerialNumber ?? doc.PosSerialNumber,
            ["syndicateLicenseNumber"] = seller?.SyndicateLicenseNumber,
            ["activityCode"] = seller?.ActivityCode ?? doc.TaxpayerActivityCode,
            ["buyertype"] = buyer?.Type ?? doc.Receiver?.Type,
            ["buyerid"] = buyer?.Id ?? doc.Receiver?.Id,
            ["buyername"] = buyer?.Name ?? doc.Receiver?.Name,
            ["buyermobileNumber"] = buyer?.MobileNumber ?? doc.Receiver?.MobileNumber,
            ["buyerpaymentNumber"] = buyer?.PaymentNumber,
            ["totalSales"] = doc.TotalSales ?? doc.TotalSalesAmount,
            ["totalCommercialDiscount"] = doc.TotalCommercialDiscount ?? doc.TotalDiscountAmount,
            ["totalItemsDiscount"] = lines.Sum(l => l.ItemDiscountData.Sum(d => d.Amount)),
            ["extraReceiptDiscount"] = doc.ExtraReceiptDiscountData.Sum(d => d.Amount),
            ["netAmount"] = doc.NetAmount,
            ["feesAmount"] = lines.Sum(Fees),
            ["totalAmount"] = doc.TotalAmount,
            ["taxTotals"] = doc.TaxTotals.Sum(t => t.Amount),
            ["paymentMethod"] = doc.PaymentMethod,
            ["contractorname"] = doc.Contractor?.Name,
            ["contractoramount"] = doc.Contractor?.Amount,
            ["contractorrate"] = doc.Contractor?.Rate,
            ["beneficiaryamount"] = doc.Beneficiary?.Amount,
            ["beneficiaryrate"] = doc.Beneficiary?.Rate,
        };
        // This runs after the initializer, so the ten address keys are always present. They hold
        // nulls when neither the seller's branch address nor the issuer's address exists.
        AddAddress(header, seller?.BranchAddress ?? doc.Issuer?.Address);

        // This builder never assigns a target id: SysRcpId is always 0 here.
        var receipt = new LegacyReceipt { Header = header, SysRcpId = 0, ReceiptNumber = number };
        // Lines are numbered from 1, and that number becomes SysRcpTrnId. A line without
        // InternalCode uses the number as its code, so the third line would get code "3".
        for (var index = 1; index <= lines.Count; index++)
        {
            var line = lines[index - 1];
            var code = line.InternalCode ?? index.ToString(CultureInfo.InvariantCulture);
            // Missing text fields become empty strings rather than nulls. Each discount or tax
            // list collapses to the sum of its amounts, and an empty list sums to 0.
            receipt.Lines.Add(new SysRcpLine
            {
                SysRcpTrnId = index,
                ReceiptNumber = number,
                ReceiptNumberLines = number,
                InternalCode = code,
                Description = line.Description ?? string.Empty,
                ItemType = line.ItemType ?? string.Empty,
                ItemCode = line.ItemCode ?? string.Empty,
                UnitType = line.UnitType ?? string.Empty,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                NetSale = line.NetSale,
                TotalSale = line.TotalSale,
                Total = line.Total,
                CommercialDiscount = line.CommercialDiscountData.Sum(d => d.Amount),
                ItemDiscount = line.ItemDiscountData.Sum(d => d.Amount),
                ValueDifference = line.ValueDifference,
                TaxableItems = line.TaxableItems.Sum(t => t.Amount),
            });
            // Each taxable item of the line becomes a SysRcpLineTax with the same index, receipt
            // number (passed twice, as the line holds it in ReceiptNumber and ReceiptNumberLines)
            // and code as its line. These shared values are what tie the taxes to that line.
            receipt.LineTaxes.AddRange(line.TaxableItems.Select(t => new SysRcpLineTax(
                index, number, number, code, t.TaxType ?? string.Empty, t.SubType ?? string.Empty, t.Amount, t.Rate, t.Description ?? string.Empty, string.Empty)));
        }

        // Header taxes come from the document's TaxTotals, one per entry, separately from the line
        // taxes. Their sum is not compared with the lines.
        receipt.Taxes.AddRange(HeaderTaxes(number, doc.TaxTotals));
        return receipt;
    }

    /// <summary>
    /// Received invoices use the record's source key as uuid. Their internalId is the document's
    /// InternalId, or the source key when that is missing.
    /// </summary>
    private static LegacyReceivedInvoice ReceivedInvoice(ThirdPartyApiMigrationRecord record, ThirdPartyInvoiceDocument doc, ThirdPartyApiSourceSettings settings)
    {
        var internalId = doc.InternalId ?? record.SourceKey;
        // dateTimeIssued is written as round-trip "O" text that keeps its offset, so it parses
        // back to the same instant.
        var header = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["uuid"] = record.SourceKey,
            ["internalId"] = internalId,
            ["ComID"] = OrgId(doc.ExtensionData, "comId", settings.DefaultComId),
            ["BrnID"] = OrgId(doc.ExtensionData, "brnId", settings.DefaultBrnId),
            ["dateTimeIssued"] = doc.DateTimeIssued?.ToString("O", CultureInfo.InvariantCulture),
            ["jsonSerialize"] = record.Payload.GetRawText(),
            ["typeName"] = doc.DocumentType,
            ["typeVersionName"] = doc.DocumentTypeVersion,
            ["issuerId"] = doc.Issuer?.Id,
            ["issuerName"] = doc.Issuer?.Name,
            ["receiverId"] = doc.Receiver?.Id,
            ["receiverName"] = doc.Receiver?.Name,
            ["totalSales"] = doc.TotalSalesAmount,
            ["totalDiscount"] = doc.TotalDiscountAmount,
            ["netAmount"] = doc.NetAmount,
            ["total"] = doc.TotalAmount,
            ["taxTotals"] = doc.TaxTotals.Sum(t => t.Amount),
            ["extraDiscountAmount"] = doc.ExtraDiscountAmount,
            ["totalItemsDiscountAmount"] = doc.TotalItemsDiscountAmount,
            ["purchaseOrderReference"] = doc.PurchaseOrderReference,
            ["purchaseOrderDescription"] = doc.PurchaseOrderDescription,
            ["salesOrderReference"] = doc.SalesOrderReference,
            ["salesOrderDescription"] = doc.SalesOrderDescription,
            ["proformaInvoiceNumber"] = doc.ProformaInvoiceNumber,
        };
        // Unlike receipts, the address here comes only from the issuer.
        AddAddress(header, doc.Issuer?.Address);
        // Every null entry is removed, address keys included, so a field the document lacks is
        // absent from the header rather than present as null. The null keys are collected with
        // ToList before any is removed.
        foreach (var key in header.Where(p => p.Value is null).Select(p => p.Key).ToList()) header.Remove(key);

        // The record's Uuid and InternalId are the same values written into the header.
        var invoice = new LegacyReceivedInvoice { Header = header, Uuid = record.SourceKey, InternalId = internalId };
        AddLines(doc, internalId, invoice.Lines, invoice.Taxes, invoice.LineTaxes);
        return invoice;
    }

    private static LegacySentInvoice SentInvoice(ThirdPartyApiMigrationRecord record, ThirdPartyInvoiceDocument doc, ThirdPartyApiSourceSettings settings)
    {
        var internalId = doc.InternalId ?? record.SourceKey;
        // The sent invoice writes the receiver's address, where the received invoice writes the
        // issuer's.
        var address = doc.Receiver?.Address;
        // The typed header holds no nulls: every missing text field becomes an empty string, and
        // decimal totals are copied as read. TaxTotals is reduced to the sum of its amounts.
        var invoice = new LegacySentInvoice
        {
            Header = new SysDocHeader
            {
                InternalId = internalId,
                Uuid = record.SourceKey,
                ComId = OrgId(doc.ExtensionData, "comId", settings.DefaultComId),
                BrnId = OrgId(doc.ExtensionData, "brnId", settings.DefaultBrnId),
                JsonSerialize = record.Payload.GetRawText(),
                ReceiverName = doc.Receiver?.Name ?? string.Empty,
                ReceiverId = doc.Receiver?.Id ?? string.Empty,
                Type = doc.Receiver?.Type ?? string.Empty,
                DocumentType = doc.DocumentType ?? string.Empty,
                DocumentTypeVersion = doc.DocumentTypeVersion ?? string.Empty,
                TaxpayerActivityCode = doc.TaxpayerActivityCode ?? string.Empty,
                TotalDiscountAmount = doc.TotalDiscountAmount,
                TotalSalesAmount = doc.TotalSalesAmount,
                NetAmount = doc.NetAmount,
                TaxTotals = doc.TaxTotals.Sum(t => t.Amount),
                ExtraDiscountAmount = doc.ExtraDiscountAmount,
                TotalItemsDiscountAmount = doc.TotalItemsDiscountAmount,
                TotalAmount = doc.TotalAmount,
                Country = address?.Country ?? string.Empty,
                Governate = address?.Governate ?? string.Empty,
                RegionCity = address?.RegionCity ?? string.Empty,
                Street = address?.Street ?? string.Empty,
                BuildingNumber = address?.BuildingNumber ?? string.Empty,
                PostalCode = address?.PostalCode ?? string.Empty,
                Floor = address?.Floor ?? string.Empty,
                Room = address?.Room ?? string.Empty,
                Landmark = address?.Landmark ?? string.Empty,
                AdditionalInformation = address?.AdditionalInformation ?? string.Empty,
                PurchaseOrderReference = doc.PurchaseOrderReference ?? string.Empty,
                PurchaseOrderDescription = doc.PurchaseOrderDescription ?? string.Empty,
                SalesOrderReference = doc.SalesOrderReference ?? string.Empty,
                SalesOrderDescription = doc.SalesOrderDescription ?? string.Empty,
                ProformaInvoiceNumber = doc.ProformaInvoiceNumber ?? string.Empty,
            },
        };
        AddLines(doc, internalId, invoice.Lines, invoice.Taxes, invoice.LineTaxes);
        return invoice;
    }

    /// <summary>
    /// Arguments are positional, so any reordering must follow LegacyItemCode's constructor. The
    /// internal code falls back to the source key, and the item code falls back through ItemCode,
    /// EgsCode, Gs1Code and then the source key. Description is passed in two positions, and an
    /// absent Active counts as true. CreatedAt keeps only its clock time, because
    /// DateTimeOffset.DateTime drops the offset.
    /// </summary>
    private static LegacyItemCode ItemCode(ThirdPartyApiMigrationRecord record, ThirdPartyItemDocument doc, ThirdPartyApiSourceSettings settings) => new(
        OrgId(doc.ExtensionData, "comId", settings.DefaultComId),
        doc.ItemType ?? string.Empty,
        doc.InternalCode ?? record.SourceKey,
        doc.Category ?? string.Empty,
        doc.ItemCode ?? doc.EgsCode ?? doc.Gs1Code ?? record.SourceKey,
        doc.Description ?? string.Empty,
        string.Empty,
        doc.CreatedAt?.DateTime,
        null,
        doc.Description ?? string.Empty,
        string.Empty,
        string.Empty,
        doc.Barcode ?? string.Empty,
        string.Empty,
        doc.Active ?? true,
        doc.UnitType ?? string.Empty,
        []);

    /// <summary>
    /// Both invoice builders use this method. It fills the lists it is given, so the caller owns
    /// them. Lines are numbered from 1 only to supply a code when InternalCode is missing, for
    /// example "2" for the second line.
    /// </summary>
    private static void AddLines(
        ThirdPartyInvoiceDocument doc, string internalId, List<SysDocLine> lines, List<LegacyHeaderTax> taxes, List<LegacyLineTax> lineTaxes)
    {
        for (var index = 1; index <= doc.InvoiceLines.Count; index++)
        {
            var line = doc.InvoiceLines[index - 1];
            var code = line.InternalCode ?? index.ToString(CultureInfo.InvariantCulture);
            // Absent discount and unit-value blocks give 0 and empty strings rather than nulls.
            // TotalTaxableFees goes through Fees, the same rule receipts use for feesAmount.
            lines.Add(new SysDocLine
            {
                InternalCode = code,
                InternalId = internalId,
                Quantity = line.Quantity,
                ItemCode = line.ItemCode ?? string.Empty,
                Description = line.Description ?? string.Empty,
                ItemType = line.ItemType ?? string.Empty,
                UnitType = line.UnitType ?? string.Empty,
                SalesTotal = line.SalesTotal,
                Total = line.Total,
                TotalTaxableFees = Fees(line),
                ValueDifference = line.ValueDifference,
                NetTotal = line.NetTotal,
                ItemsDiscount = line.ItemsDiscount,
                Dscrate = line.Discount?.Rate ?? 0m,
                Dscamount = line.Discount?.Amount ?? 0m,
                UntvalcurrencySold = line.UnitValue?.CurrencySold ?? string.Empty,
                UntvalamountSold = line.UnitValue?.AmountSold ?? 0m,
                UntvalamountEgp = line.UnitValue?.AmountEgp ?? 0m,
                CurrencyExchangeRate = line.UnitValue?.CurrencyExchangeRate ?? 0m,
            });
            // Each line tax carries internalId and the line's code, the pair that ties it to its
            // line.
            lineTaxes.AddRange(line.TaxableItems.Select(t => new LegacyLineTax(
                internalId, code, t.TaxType ?? string.Empty, t.SubType ?? string.Empty, t.Amount, t.Rate, t.Description ?? string.Empty, string.Empty)));
        }

        // Header taxes are added once, after all lines, and keyed by internalId.
        taxes.AddRange(HeaderTaxes(internalId, doc.TaxTotals));
    }

    /// <summary>
    /// Yields one header tax per tax total, keyed by the receipt number or the invoice's internal
    /// id. A missing tax type becomes an empty string, and the last two fields are always empty.
    /// </summary>
    private static IEnumerable<LegacyHeaderTax> HeaderTaxes(string key, List<ThirdPartyTaxTotal> totals) =>
        totals.Select(t => new LegacyHeaderTax(key, t.TaxType ?? string.Empty, t.Amount, string.Empty, string.Empty));

    /// <summary>A line's fees: recovered from the vendor's component totals when it reports any, else the line's own taxable fees.</summary>
    private static decimal Fees(ThirdPartyDocumentLine line) => line.ComponentTotalFees == 0m
        ? line.TotalTaxableFees
        : ThirdPartyLineFees.Additional(
            line.ComponentTotalFees, line.ComponentNetTotalAmountIncludingVat, line.ComponentTotalAmountIncludingVat,
            line.ComponentTotalDiscountAmount, line.ComponentTotalValueDifference, line.TaxableItems.Select(t => (t.TaxType ?? string.Empty, t.Amount)));

    /// <summary>
    /// Writes all ten address keys on every call, overwriting earlier values. When the address is
    /// missing, all ten get nulls.
    /// </summary>
    private static void AddAddress(Dictionary<string, object?> header, ThirdPartyAddress? address)
    {
        header["country"] = address?.Country;
        header["governate"] = address?.Governate;
        header["regionCity"] = address?.RegionCity;
        header["street"] = address?.Street;
        header["buildingNumber"] = address?.BuildingNumber;
        header["postalCode"] = address?.PostalCode;
        header["floor"] = address?.Floor;
        header["room"] = address?.Room;
        header["landmark"] = address?.Landmark;
        header["additionalInformation"] = address?.AdditionalInformation;
    }

    /// <summary>
    /// Reads an organisation id from the document's unmapped JSON members, matching the name
    /// case-insensitively. A missing dictionary or key, a quoted "12", a fraction such as 3.5, or a
    /// number outside int range all give the fallback; a bare 7 gives 7.
    /// </summary>
    private static int OrgId(Dictionary<string, JsonElement>? extra, string name, int fallback)
    {
        // When no key matches, FirstOrDefault returns a default pair whose JsonElement has
        // ValueKind Undefined, which fails the number test below. A null dictionary makes value
        // null.
        var value = extra?.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        return value is { ValueKind: JsonValueKind.Number } number && number.TryGetInt32(out var id) ? id : fallback;
    }

    /// <summary>
    /// Uses the gateway's shared serializer options. A payload that deserializes to null, such as
    /// the JSON literal null, throws with the record's source key instead of passing null on.
    /// </summary>
    private static T Read<T>(ThirdPartyApiMigrationRecord record) => record.Payload.Deserialize<T>(MigrationGateway.Json)
        ?? throw new InvalidDataException($"Third-party record '{record.SourceKey}' carries no document.");
}
