namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Explicit migration environment. Migration always defaults to Testing.
/// </summary>
public enum MigrationClientEnvironment
{
    /// <summary>
    /// Testing is zero, so an unset or default value never targets production.
    /// </summary>
    Testing = 0,
    Production = 1
}
