namespace CalbeLor.LegacyMigrator.Core.DryRun;

/// <summary>
/// One card in the Dry Run preview: the outcome for one source record together
/// with its field changes.
/// </summary>
public sealed record DryRunPreviewCard(
    string Module,
    string SourceKey,
    string Outcome,
    string Summary,
    IReadOnlyList<Transform.TransformLineageEntry> FieldChanges);
