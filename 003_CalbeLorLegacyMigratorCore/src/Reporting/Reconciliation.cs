using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Reporting;

// SKELETON (issue 6)
public static class Reconciliation
{
    public static Task<ReconciliationReport> RunAsync(
        MigrationProfile profile, MigrationEnvironment environment, IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
