namespace CalbeLor.LegacyMigrator.Core.Migrators
{
    public sealed class LegacyReceivedInvoice
    {
        /// <summary>
        /// Raw header columns keyed by column name. The accessors below return an empty string, 0,
        /// false or null when a key is absent, so a missing column reads the same as a NULL cell.
        /// </summary>
        public required Dictionary<string, object?> Header { get; init; }

        public required string Uuid { get; init; }

        public required string InternalId { get; init; }

        /// <summary>
        /// These collections default to empty lists rather than null, so an invoice without lines,
        /// taxes or errors can be iterated directly.
        /// </summary>
        public List<SysDocLine> Lines { get; init; } = [];

        public List<LegacyHeaderTax> Taxes { get; init; } = [];

        public List<LegacyLineTax> LineTaxes { get; init; } = [];

        public List<LegacyDocumentError> Errors { get; init; } = [];

        /// <summary>
        /// Trimmed string value of a SYSDOC::RECEIVED header column.
        /// Returns string.Empty when the column is absent or NULL.
        /// </summary>
        public string Str(string column) =>
            Header.TryGetValue(column, out object? v) ? LegacyCellValue.AsString(v) : string.Empty;

        /// <summary>Decimal value of a RECEIVED header column (NULL-/legacy-tolerant parse).</summary>
        public decimal Dec(string column) =>
            Header.TryGetValue(column, out object? v) ? LegacyCellValue.AsDecimal(v) : 0m;

        /// <summary>Bool value of a RECEIVED header column.</summary>
        public bool Bool(string column) =>
            Header.TryGetValue(column, out object? v) && LegacyCellValue.AsBoolean(v);

        /// <summary>
        /// Int value of a RECEIVED header column, or null when absent or NULL.
        /// Distinguishes a genuine legacy 0 from "unknown".
        /// </summary>
        public int? IntOrNull(string column) =>
            Header.TryGetValue(column, out object? v) ? LegacyCellValue.AsInt32OrNull(v) : null;
    }
}
