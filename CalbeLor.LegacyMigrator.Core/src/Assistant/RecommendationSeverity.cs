namespace CalbeLor.LegacyMigrator.Core.Assistant;

/// <summary>Severity of an assistant recommendation.</summary>
public enum RecommendationSeverity
{
    /// <summary>
    /// Values ascend with severity, so ordering comparisons pick the worst recommendation.
    /// </summary>
    Info = 0,
    Warning = 1,
    Critical = 2
}
