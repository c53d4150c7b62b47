using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Reporting;

/// <summary>
/// One per-module reconciliation row: source vs. target counts/totals and drift.
/// </summary>
public sealed record ReconciliationLine(MigrationModule Module, string Measure, decimal Source, decimal Target)
{
    /// <summary>Target − source. Zero for a count when every legacy row migrated.</summary>
    public decimal Difference => Target - Source;

    /// <summary>True when the line reconciles exactly (counts equal, or totals within a cent).</summary>
    public bool Matches => Math.Abs(Difference) <= (Measure == "Documents" ? 0m : 0.01m);
}

/// <summary>
/// The post-migration acceptance artifact: per-module source-vs-target reconciliation
/// (count match / total difference).
/// </summary>
public sealed record ReconciliationReport(IReadOnlyList<ReconciliationLine> Lines)
{
    /// <summary>
    /// An empty report counts as balanced, because All returns true when there are no lines.
    /// </summary>
    public bool IsBalanced => Lines.All(l => l.Matches);

    /// <summary>
    /// Rebuilt as a new list on every access, in line order. It is empty exactly when IsBalanced is
    /// true.
    /// </summary>
    public IReadOnlyList<ReconciliationLine> Discrepancies =>
        [.. Lines.Where(l => !l.Matches)];
}
