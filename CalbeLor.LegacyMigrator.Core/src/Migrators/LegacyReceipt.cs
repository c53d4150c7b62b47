namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>
/// A line record reconstructed from one <c>tblSys_RcpTrn</c> row (plus the product lookups).
/// A line's tax set is NOT nested here — it lives in the separate <c>tblSys_RcpTrnTax</c>
/// table and arrives on <see cref="LegacyReceipt.LineTaxes"/>, keyed back to this record by
/// <see cref="SysRcpTrnId"/>.
/// </summary>
public sealed class SysRcpLine
{
    /// <summary>The identity column's value for this <c>tblSys_RcpTrn</c> row — the key
    /// <c>tblSys_RcpTrnTax.fk_SysRcpTrnID</c> joins against.</summary>
    public int SysRcpTrnId { get; init; }

    /// <summary>The receipt barcode (<c>Src_ID</c>) this line belongs to.</summary>
    public string ReceiptNumber { get; init; } = string.Empty;

    /// <summary>The <c>fk_Src_ID…</c> foreign key surfaced verbatim.</summary>
    public string ReceiptNumberLines { get; init; } = string.Empty;

    /// <summary>Line index within the receipt (<c>Cod_ID</c>).</summary>
    public string InternalCode { get; init; } = string.Empty;

    /// <summary>From <c>tblMstr_Barcode.LongName</c>.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Barcode kind (<c>Produt</c>, <c>SynPro</c>, <c>name</c>).</summary>
    public string ItemType { get; init; } = string.Empty;

    /// <summary>Barcode value (<c>imt_barcode</c>).</summary>
    public string ItemCode { get; init; } = string.Empty;

    /// <summary>From <c>tblMstr_Measurment.Unit_Main</c>.</summary>
    public string UnitType { get; init; } = string.Empty;

    /// <summary>Quantity.</summary>
    public decimal Quantity { get; init; }

    /// <summary>Unit price.</summary>
    public decimal UnitPrice { get; init; }

    /// <summary>Net sale (before discounts).</summary>
    public decimal NetSale { get; init; }

    /// <summary>Total before discounts.</summary>
    public decimal TotalSale { get; init; }

    /// <summary>Line total after discounts.</summary>
    public decimal Total { get; init; }

    /// <summary>Commercial discount.</summary>
    public decimal CommercialDiscount { get; init; }

    /// <summary>Per-item discount.</summary>
    public decimal ItemDiscount { get; init; }

    /// <summary>Value difference.</summary>
    public decimal ValueDifference { get; init; }

    /// <summary>Taxable portion of the line.</summary>
    public decimal TaxableItems { get; init; }
}

/// <summary>
/// One <c>tblSys_RcpTrnTax</c> row: tax applied to a single item line on a receipt's body,
/// keyed back to its parent <c>tblSys_RcpTrn</c> row by <see cref="SysRcpTrnId"/>
/// (<c>fk_SysRcpTrnID</c>).
/// </summary>
public sealed record SysRcpLineTax(
    int? SysRcpTrnId,
    string ReceiptNumber,
    string ReceiptNumberLines,
    string InternalCode,
    string TaxType,
    string SubType,
    decimal Amount,
    decimal Rate,
    string DescEn,
    string DescAr);

/// <summary>
/// A fully-reconstructed legacy receipt: the raw header row (<see cref="LegacyReceipt.Header"/>,
/// a <c>JsonElement</c> dictionary) plus pre-grouped detail collections.
/// </summary>
public sealed class LegacyReceipt
{
    /// <summary>The raw <c>tblSys_Rcp</c> (header) row, as the SQL loader stored it.</summary>
    public required Dictionary<string, object?> Header { get; init; }

    /// <summary><c>tblSys_Rcp.SysRcpId</c> — the migration watermark.</summary>
    public required int SysRcpId { get; init; }

    /// <summary><c>tblSys_Rcp.CodeTrn</c> (the receipt barcode), if resolvable.</summary>
    public required string ReceiptNumber { get; init; }

    /// <summary>Header scalar by column name → string; empty string when absent.</summary>
    public string Str(string column)
        => !Header.TryGetValue(column, out object? v) ? string.Empty : LegacyCellValue.AsString(v);

    /// <summary>Header scalar by column name → decimal; <c>0m</c> when absent,
    /// NULL, or non-numeric.</summary>
    public decimal Dec(string column)
        => !Header.TryGetValue(column, out object? v) ? 0m : LegacyCellValue.AsDecimal(v);

    /// <summary>
    /// Like <see cref="Dec"/> but keeps the null-vs-zero distinction: <c>null</c> when the
    /// column is absent entirely or holds SQL NULL, and a real <c>0m</c> only when the column
    /// is populated with an explicit zero.
    /// </summary>
    public decimal? DecOrNull(string column)
        => !Header.TryGetValue(column, out object? v) ? null : LegacyCellValue.AsDecimalOrNull(v);

    /// <summary>Header flag by column name → boolean; <c>false</c> when absent or NULL.</summary>
    public bool Bool(string column)
        => Header.TryGetValue(column, out object? v) && LegacyCellValue.AsBoolean(v);

    /// <summary>Header scalar by column name → nullable int; <c>null</c> when absent or NULL.</summary>
    public int? IntOrNull(string column)
        => !Header.TryGetValue(column, out object? v) ? null : LegacyCellValue.AsInt32OrNull(v);

    /// <summary>Header <c>varbinary</c> column by column name → raw bytes;
    /// <c>null</c> when absent or SQL NULL.</summary>
    public byte[]? Bytes(string column)
        => !Header.TryGetValue(column, out object? v) ? null : LegacyCellValue.AsBytes(v);

    /// <summary>Line records for this receipt.</summary>
    public List<SysRcpLine> Lines { get; init; } = [];

    /// <summary>
    /// Header tax rows (<c>tblSys_RcpTaxPer</c>): one entry per header-level tax bucket the
    /// receipt carried; empty when it carried none.
    /// </summary>
    public List<LegacyHeaderTax> Taxes { get; init; } = [];

    /// <summary>
    /// Per-line tax rows (<c>tblSys_RcpTrnTax</c>), one entry per item line that carried
    /// one — <c>SysRcpLineTax.SysRcpTrnId</c> joins back to <c>SysRcpLine.SysRcpTrnId</c>.
    /// </summary>
    public List<SysRcpLineTax> LineTaxes { get; init; } = [];

    /// <summary>Per-receipt errors staged by the loader rather than dropped.</summary>
    public List<LegacyDocumentError> Errors { get; init; } = [];
}
