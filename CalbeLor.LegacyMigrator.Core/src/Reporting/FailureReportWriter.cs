/*
 * Writes a finished run to disk as three files: a CSV of issues, a plain-text summary and a CSV of
 * reconciliation lines. Both CSV writers build rows through Csv and Field, which add the header,
 * quoting and CRLF line ends. All three go through WriteAsync, which creates the folder first.
 * Values are formatted with the invariant culture.
 */
using System.Globalization;
using System.Text;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Reporting;

/// <summary>Writes a run's issues, summary and reconciliation as files (UTF-8 with BOM, so Excel reads them).</summary>
public static class FailureReportWriter
{
    /// <summary>
    /// The order of values in each row must match the header columns.
    /// </summary>
    public static Task WriteIssuesAsync(string path, IReadOnlyList<MigrationIssue> issues, CancellationToken cancellationToken = default) =>
        WriteAsync(path, Csv(["Module", "SourceTable", "SourceKey", "Field", "Rule", "Severity", "Message"],
            issues.Select(i => new object?[] { i.Module, i.SourceTable, i.SourceKey, i.Field, i.Rule, i.Severity, i.Message })), cancellationToken);

    public static Task WriteSummaryAsync(string path, MigrationRunResult result, ReconciliationReport? reconciliation, CancellationToken cancellationToken = default)
    {
        // The outcome checks Error first, then cancellation, then IsClean. An aborted run that was
        // also cancelled therefore reads as aborted.
        var text = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture, $"Run {result.RunId:D}")
            .AppendLine(CultureInfo.InvariantCulture, $"Outcome: {(result.Error is not null ? "aborted: " + result.Error.Message : result.WasCancelled ? "cancelled" : result.IsClean ? "completed" : "completed with quarantined documents")}")
            .AppendLine(CultureInfo.InvariantCulture, $"Elapsed: {TimeSpan.FromSeconds(Math.Round(result.Elapsed.TotalSeconds)):c}")
            .AppendLine(CultureInfo.InvariantCulture, $"Migrated {result.Succeeded:N0}, quarantined {result.Failed:N0}, already present {result.Skipped:N0}, duplicates prevented {result.DuplicatesPrevented:N0}")
            .AppendLine();
        foreach (var m in result.Modules)
            text.AppendLine(CultureInfo.InvariantCulture, $"{m.Module}: {m.State}, {m.Processed:N0} of {m.Total:N0} processed, {m.Succeeded:N0} migrated, {m.Failed:N0} quarantined, {m.Skipped:N0} skipped");

        // When issues were truncated, the total still counts all of them and the bracket gives how
        // many were kept. The per-rule lines below group only the kept issues, so they can sum to
        // less than the total.
        text.AppendLine().AppendLine(CultureInfo.InvariantCulture, $"Issues: {result.TotalIssues:N0}{(result.IssuesTruncated ? $" ({result.Issues.Count:N0} kept)" : string.Empty)}");
        // One line per severity and rule pair, most frequent first.
        foreach (var rule in result.Issues.GroupBy(i => (i.Severity, i.Rule)).OrderByDescending(g => g.Count()))
            text.AppendLine(CultureInfo.InvariantCulture, $"  {rule.Key.Severity} {rule.Key.Rule}: {rule.Count():N0}");

        if (reconciliation is not null)
        {
            text.AppendLine().AppendLine(reconciliation.IsBalanced ? "Reconciliation: balanced" : $"Reconciliation: {reconciliation.Discrepancies.Count} measure(s) differ");
            foreach (var line in reconciliation.Discrepancies)
                text.AppendLine(CultureInfo.InvariantCulture, $"  {line.Module} {line.Measure}: source {line.Source:N2}, target {line.Target:N2}, difference {line.Difference:N2}");
        }

        return WriteAsync(path, text.ToString(), cancellationToken);
    }

    public static Task WriteReconciliationCsvAsync(string path, ReconciliationReport reconciliation, CancellationToken cancellationToken = default) =>
        WriteAsync(path, Csv(["Module", "Measure", "Source", "Target", "Difference", "Matches"],
            reconciliation.Lines.Select(l => new object?[] { l.Module, l.Measure, l.Source, l.Target, l.Difference, l.Matches })), cancellationToken);

    /// <summary>
    /// The header goes in as the first row and passes through Field like every other value. Rows
    /// are joined by CRLF and the text ends with one, so a header with no rows still forms a
    /// complete line.
    /// </summary>
    private static string Csv(string[] header, IEnumerable<object?[]> rows) =>
        string.Join("\r\n", rows.Prepend(header).Select(r => string.Join(",", r.Select(v => Field(Convert.ToString(v, CultureInfo.InvariantCulture)))))) + "\r\n";

    /// <summary>Quotes a field holding a comma, quote or line break, doubling its quotes.</summary>
    private static string Field(string? value) =>
        value is null ? string.Empty
        : value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    private static async Task WriteAsync(string path, string text, CancellationToken cancellationToken)
    {
        // The path is made absolute first so its folder can be found, and any missing folders are
        // created. An existing file at the path is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, text, new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }
}
