using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Final summary for one execution of the migrator.
/// </summary>
public sealed record MigrationRunResult(
    Guid RunId,
    IReadOnlyList<ModuleProgress> Modules,
    IReadOnlyList<MigrationIssue> Issues,
    bool WasCancelled,
    Exception? Error,
    TimeSpan Elapsed,
    int TotalIssues)
{
    /// <summary>
    /// The issue collector stops keeping records after its capacity, so the
    /// attached list may be shorter than <see cref="TotalIssues"/>.
    /// </summary>
    public bool IssuesTruncated => TotalIssues > Issues.Count;

    /// <summary>Rows committed to the target tenant across all modules.</summary>
    public long Succeeded => Modules.Sum(m => m.Succeeded);

    /// <summary>Rows quarantined across all modules.</summary>
    public long Failed => Modules.Sum(m => m.Failed);

    /// <summary>Rows that already existed in the target and were left untouched.</summary>
    public long Skipped => Modules.Sum(m => m.Skipped);

    /// <summary>Duplicate rows prevented across all modules.</summary>
    public long DuplicatesPrevented => Modules.Sum(m => m.DuplicatesPrevented);

    /// <summary>True when the run completed without failure, cancellation or quarantined rows.</summary>
    public bool IsClean => Error is null && !WasCancelled && Failed == 0;
}
