namespace CalbeLor.LegacyMigrator.Core.Validation;

/// <summary>
/// Collects <see cref="MigrationIssue"/>s raised while building and writing records
/// and is thread-safe: per-invoice watermark spans run concurrently, so
/// many threads may add issues while the run is in flight.
/// </summary>
/// <remarks>
/// A run can raise millions of issues against a small set of rules, so full issues are
/// retained only up to <c>maxRetained</c>; past that the collector stops retaining full
/// issues but keeps counting, and <see cref="WasTruncated"/> records the fact so the caller
/// can tell operators to narrow the extract and re-run. <see cref="WasTruncated"/> is set the
/// moment retention stops, independent of <see cref="SummariseByRule"/>.
/// </remarks>
public sealed class IssueCollector
{
    private readonly int _maxRetained;
    private readonly List<MigrationIssue> _issues = [];
    private readonly Lock _gate = new();

    /// <summary>
    /// Initialises a new <see cref="IssueCollector"/>.
    /// </summary>
    /// <param name="maxRetained">Upper bound on full issues retained; totals keep counting
    /// past it. Defaults to 100,000.</param>
    public IssueCollector(int maxRetained = 100_000) => this._maxRetained = maxRetained;

    /// <summary>Total number of issues added, across all severities — counted even past
    /// <c>maxRetained</c>.</summary>
    public int TotalCount { get; private set; }

    /// <summary>Number of <see cref="IssueSeverity.Error"/>-severity issues added — counted
    /// even past <c>maxRetained</c>.</summary>
    public int ErrorCount { get; private set; }

    /// <summary>Number of <see cref="IssueSeverity.Warning"/>-severity issues added — counted
    /// even past <c>maxRetained</c>.</summary>
    public int WarningCount { get; private set; }

    /// <summary>True once <c>maxRetained</c> has been reached and one or more
    /// issues were not retained in full. Set at the moment retention stops, even when
    /// <see cref="SummariseByRule"/> has not yet been called.</summary>
    public bool WasTruncated { get; private set; }

    /// <summary>
    /// Adds one issue: increments the matching counter, retains the issue in full while under
    /// <c>maxRetained</c>, otherwise marks <see cref="WasTruncated"/>. Thread-safe.
    /// </summary>
    /// <param name="issue">The issue to add. Must be non-null.</param>
    public void Add(MigrationIssue issue)
    {
        // Null is rejected before the lock, so it is never counted.
        ArgumentNullException.ThrowIfNull(issue);

        lock (this._gate)
        {
            this.TotalCount++;
            switch (issue.Severity)
            {
                case IssueSeverity.Error:
                    this.ErrorCount++;
                    break;
                case IssueSeverity.Warning:
                    this.WarningCount++;
                    break;
                // Information issues are counted only in TotalCount, so TotalCount minus
                // ErrorCount and WarningCount gives their number.
                case IssueSeverity.Information:
                    break;
            }

            // Retention depends only on the list's size, so a maxRetained of zero or less keeps
            // nothing and the first Add sets WasTruncated. The counters above are still
            // incremented for every issue either way.
            if (this._issues.Count < this._maxRetained) this._issues.Add(issue);
            else this.WasTruncated = true;
        }
    }

    /// <summary>
    /// A point-in-time copy of the retained issues, in insertion order. Safe to enumerate on
    /// any thread regardless of concurrent <see cref="Add"/> calls.
    /// </summary>
    /// <returns>The retained issues as of the moment the lock was taken. Caps at
    /// <c>maxRetained</c>; use <see cref="WasTruncated"/> to detect loss.</returns>
    public IReadOnlyList<MigrationIssue> Snapshot()
    {
        // A copy taken under the lock, so callers can enumerate it while other threads keep
        // adding.
        lock (this._gate) return [.. this._issues];
    }

    /// <summary>
    /// Counts of retained issues grouped by rule, count-descending. Grouping
    /// uses <see cref="StringComparer.Ordinal"/> so the result is culture-independent and
    /// byte-identical across runs — culture comparison's collation tables
    /// are not guaranteed stable across .NET versions and platforms.
    /// </summary>
    /// <returns>(Rule, Count) pairs, count-descending. Empty when no issues are retained.</returns>
    public IReadOnlyList<(string Rule, int Count)> SummariseByRule()
    {
        lock (this._gate)
        {
            // The spread runs the deferred query inside the lock; enumerating it after release
            // would read the list while Add may be growing it. Only retained issues are grouped,
            // so after truncation the counts sum to less than TotalCount. OrderByDescending is
            // stable, so rules with equal counts stay in first-seen order.
            return [.. this._issues
                .GroupBy(i => i.Rule, StringComparer.Ordinal)
                .Select(g => (Rule: g.Key, Count: g.Count()))
                .OrderByDescending(x => x.Count)];
        }
    }
}
