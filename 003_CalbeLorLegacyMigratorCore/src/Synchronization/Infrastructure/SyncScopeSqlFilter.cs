using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

// SKELETON (issue 4)
public static class SyncScopeSqlFilter
{
    public static string BuildCountSql(MigrationModule module, string where) => throw new NotImplementedException();
}
