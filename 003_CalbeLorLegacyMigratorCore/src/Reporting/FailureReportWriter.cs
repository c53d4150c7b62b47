using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Reporting;

// SKELETON (issue 6)
public static class FailureReportWriter
{
    public static Task WriteIssuesAsync(string path, IReadOnlyList<MigrationIssue> issues, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public static Task WriteSummaryAsync(string path, MigrationRunResult result, ReconciliationReport? reconciliation, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public static Task WriteReconciliationCsvAsync(string path, ReconciliationReport reconciliation, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
