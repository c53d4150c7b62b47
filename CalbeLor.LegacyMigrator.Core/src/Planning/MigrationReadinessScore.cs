namespace CalbeLor.LegacyMigrator.Core.Planning;

/// <summary>Readiness of a migration, each part a percentage; built by <see cref="MigrationReadinessScorer"/>.</summary>
public sealed record MigrationReadinessScore(
    double OverallPercent,
    double DataQualityPercent,
    double MappingCoveragePercent,
    double DependencyPercent,
    double ValidationPercent,
    double DuplicateRiskPercent,
    double TargetCompatibilityPercent,
    bool CanExecute,
    IReadOnlyList<string> BlockingReasons,
    IReadOnlyList<string> Recommendations);
