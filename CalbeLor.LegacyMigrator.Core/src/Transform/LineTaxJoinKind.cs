namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>
/// How a tax row resolved to its invoice line. Every kind but <see cref="Exact"/> is
/// recorded as an issue, so no tax is dropped silently.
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
