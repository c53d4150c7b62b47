/*
 * Defines immutable records for per-module analytics, KPIs, insights and stacked-bar segments,
 * plus a static factory that turns outcome counts and module rows into chart-ready lists. The
 * factory methods share no state and can be called in any order; a slice's brush key can later be
 * mapped to a WPF Color through ResolveThemeColor.
 */
using System.Windows.Media;

namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

public sealed record ModuleStackSegment(
    string Title,
    long Succeeded,
    long Failed,
    long Skipped,
    long Duplicates);

public sealed record ExecutiveKpi(
    string Key,
    string Title,
    string Value,
    string Subtitle,
    string Trend,
    InsightSeverity Severity,
    bool IsPercent = false);

public sealed record ModuleAnalyticsRow(
    Core.Configuration.MigrationModule Module,
    string Title,
    long SourceCount,
    long TargetCount,
    long Succeeded,
    long Failed,
    long Skipped,
    long Duplicates,
    long ValidationErrors,
    double SuccessPercent,
    TimeSpan Duration);

public sealed record InsightItem(
    InsightSeverity Severity,
    string Title,
    string Detail,
    string? ActionHint = null);

public static class MigrationChartFactory
{
    /// <summary>
    /// Returns four slices in a fixed order, zero counts included, so legends stay stable.
    /// </summary>
    public static IReadOnlyList<ChartSlice> OutcomeMix(long succeeded, long failed, long skipped, long duplicates)
    {
        return new[]
        {
            new ChartSlice("Succeeded", succeeded, "SuccessBrush"),
            new ChartSlice("Failed", failed, "DangerBrush"),
            new ChartSlice("Skipped", skipped, "MutedTextBrush"),
            new ChartSlice("Duplicates", duplicates, "WarningBrush")
        };
    }

    public static IReadOnlyList<ChartSlice> ErrorByModule(IEnumerable<ModuleAnalyticsRow> modules)
    {
        // A module's error value is Failed plus ValidationErrors; modules with no errors get no
        // slice.
        var slices = modules
            .Where(m => (m.Failed + m.ValidationErrors) > 0)
            .Select(m => new ChartSlice(m.Title, m.Failed + m.ValidationErrors, "DangerBrush"))
            .ToList();
        // Floored at 1, so an empty list or all-zero values never divide by zero.
        var max = Math.Max(1, slices.Count == 0 ? 1 : slices.Max(s => s.Value));
        // Percent is relative to the largest slice, not the total: errors of 4 and 10 give 40 and
        // 100.
        return slices.Select(s => s with { RelativePercent = 100.0 * s.Value / max }).ToList();
    }

    public static IReadOnlyList<ModuleStackSegment> ModuleStackedBars(IEnumerable<ModuleAnalyticsRow> modules)
    {
        return modules.Select(m => new ModuleStackSegment(
                m.Title,
                m.Succeeded,
                m.Failed,
                m.Skipped,
                m.Duplicates))
            .ToList();
    }

    public static IReadOnlyList<ThroughputPoint> MergeThroughput(
        IEnumerable<ThroughputPoint> live,
        IEnumerable<ThroughputPoint>? historical)
    {
        // OrderBy is stable, so points with equal At keep live before historical; without history,
        // live order is kept unsorted.
        if (historical is not null)
            return live.Concat(historical).OrderBy(p => p.At).ToList();
        return live.ToList();
    }

    public static Color ResolveThemeColor(string brushKey)
    {
        // Any unmatched key, including MutedTextBrush, gets the fallback color.
        return brushKey switch
        {
            "SuccessBrush" => Color.FromRgb(52, 211, 153),
            "DangerBrush" => Color.FromRgb(251, 113, 133),
            "WarningBrush" => Color.FromRgb(251, 191, 36),
            "AccentBrush" => Color.FromRgb(91, 143, 255),
            _ => Color.FromRgb(100, 120, 146)
        };
    }
}
