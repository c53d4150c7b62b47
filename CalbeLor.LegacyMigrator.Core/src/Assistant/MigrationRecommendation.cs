/*
 * Carries one migration recommendation as an immutable, value-compared record.
 */
namespace CalbeLor.LegacyMigrator.Core.Assistant;
/// <summary>
/// Approval defaults to required; Why may be omitted.
/// </summary>
public sealed record MigrationRecommendation(string Code, RecommendationSeverity Severity, string Title, string Detail, string SuggestedAction, bool RequiresApproval = true, string? Why = null);
