/*
 * Holds an init-only snapshot of one migration run's progress, recording its tenant, module, phase
 * and the last batch and source key that succeeded.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Pipeline;

namespace CalbeLor.LegacyMigrator.Core.Sessions;

public sealed class MigrationCheckpoint
{
    public Guid RunId { get; init; }

    public string TenantId { get; init; } = string.Empty;

    public string Status { get; init; } = "Running";

    public MigrationModule? CurrentModule { get; init; }

    public int LastSuccessfulBatchSequence { get; init; }

    public string? LastSuccessfulSourceKey { get; init; }

    public MigrationPipelinePhase Phase { get; init; }

    /// <summary>
    /// Defaults to the moment the object is built unless an initializer sets it.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
