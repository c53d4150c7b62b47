using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

// SKELETON (issue 4)
public static class MigrationDestinationKeys
{
    public sealed record Lookup(string Schema, string Table, string KeyColumn);

    public static StringComparer ComparerFor(MigrationModule module) => throw new NotImplementedException();

    public static Lookup? ForModule(MigrationModule module) => throw new NotImplementedException();

    public static string NormalizeSourceKey(MigrationModule module, string key) => throw new NotImplementedException();

    public static (string, string)? HeaderTableFor(MigrationModule module) => throw new NotImplementedException();
}
