namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

/// <summary>
/// Computes the third-party API &quot;Additional&quot; value for a line from the line's reported
/// <c>ComponentTotalFees</c> and its line/net totals.
/// </summary>
/// <remarks>
/// The third-party API nets fees into the line: <c>ComponentNetTotalAmountIncludingVAT =
/// lineTotal − componentFees − tax</c> (taxes add-back). The fee is therefore recovered from the line totals by subtraction
/// rather than with a rate ratio (a rate ratio misses additive taxes such as <c>T10</c>/<c>T15</c>).
/// </remarks>
public static class ThirdPartyLineFees
{
    /// <summary>Tolerance under which an amount is treated as zero or as equal.</summary>
    private static readonly decimal Tolerance = 0.01m;

    /// <summary>
    /// Returns the fee recovered from the line totals, rounded to five decimals, or <c>0</c> when it is within the tolerance.
    /// When the snapshot carries no line/net breakdown, returns <paramref name="reportedFees"/> unless it ties out to the tax.
    /// </summary>
    /// <param name="reportedFees">Source <c>ComponentTotalFees</c>.</param>
    /// <param name="netTotal">Source <c>ComponentNetTotalAmountIncludingVAT</c>.</param>
    /// <param name="lineTotal">Source <c>ComponentTotalAmountIncludingVAT</c>.</param>
    /// <param name="itemsDiscount">Source <c>ComponentTotalDiscountAmount</c>.</param>
    /// <param name="valueDifference">Source <c>ComponentTotalValueDifference</c>.</param>
    /// <param name="taxes">Line taxes as <c>(taxGroup, amount)</c>; the netted fee is recovered after adding taxes back.</param>
    public static decimal Additional(decimal reportedFees, decimal netTotal, decimal lineTotal, decimal itemsDiscount, decimal valueDifference, IEnumerable<(string TaxGroup, decimal Amount)> taxes)
    {
        // A zero reported fee short-circuits before the taxes sequence is enumerated, so the
        // result is zero even when the totals would imply a netted fee.
        if (reportedFees == 0m) return 0m;

        // Net = LineTotal − SalesFees − Tax (+ taxes), so SalesFeesNetTaken = LineTotal − Net − Tax is the fee that was netted,
        // where Tax is the line's total tax amount.
        // taxes add-back
        var taxSum = taxes.Sum(t => string.Equals(t.TaxGroup?.Trim(), "T4", StringComparison.OrdinalIgnoreCase) ? -t.Amount : t.Amount);
        // Either total at zero means no breakdown to subtract from; for example reportedFees 2.50
        // against a tax sum of 2.50 returns 0, while 2.50 against 1.00 returns 2.50.
        if (lineTotal == 0m || netTotal == 0m)
        {
            // No fee/net breakdown (e.g. a zero-value snapshot): report the through fee only when it does not already tie out to tax.
            return Math.Abs(reportedFees - taxSum) <= Tolerance ? 0m : reportedFees;
        }

        // Example: line 115, net 95, taxes 15, no discount or difference gives 115 − 95 − 15 = 5.
        // A discount raises the result and a value difference lowers it.
        var salesFeesNetTaken = lineTotal - netTotal - taxSum + itemsDiscount - valueDifference;
        // Negative results and results up to 0.01 both become 0, so this never returns a negative
        // fee.
        return salesFeesNetTaken <= Tolerance ? 0m : decimal.Round(salesFeesNetTaken, 5, MidpointRounding.AwayFromZero);
    }
}
