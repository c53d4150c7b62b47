using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Detects records that were already synchronized or already exist at the destination.</summary>
public interface IDeduplicationService
{
    /// <summary>
    /// True when the key was already synchronized by an earlier job.
    /// </summary>
    Task<bool> IsDuplicateAsync(MigrationModule module, string sourceKey, MigrationProfile profile, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks the target itself, catching records written outside this tool.
    /// </summary>
    Task<bool> ExistsInDestinationAsync(MigrationModule module, string sourceKey, MigrationProfile profile, CancellationToken cancellationToken = default);
}
