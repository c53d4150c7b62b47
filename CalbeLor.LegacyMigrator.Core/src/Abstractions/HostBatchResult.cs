using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>
/// Outcome of one transaction/document batch inside a source file.
/// </summary>
public sealed record HostBatchResult(
    int Succeeded,
    int Failed,
    int Skipped,
    IReadOnlyList<MigrationIssue> Issues)
{
    /// <summary>
    /// No default here, so this stays null unless the producer sets it, unlike
    /// AwaitingSubmissionIds below.
    /// </summary>
    public IReadOnlyDictionary<string, int>? PhaseMillis { get; init; }
    public IReadOnlyList<Guid> AwaitingSubmissionIds { get; init; } = [];
}
