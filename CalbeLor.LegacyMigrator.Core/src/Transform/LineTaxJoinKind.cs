namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>
/// How a tax row resolved to its invoice line (CODE_MIGRATOR_PROJECT §9.14).
/// Recorded on every audit row so the eventual COMPANY grain decision has
/// measurable unresolved rates, not silently dropped taxes.
/// </summary>
public enum LineTaxJoinKind
{
    /// <summary>
    /// Exact is zero; every other value marks a tax that lost its line key.
    /// </summary>
    Exact = 0,
    SingleLineFallback,
    Dropped
}
