using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Reads source records for one module without tenant-specific SQL in the engine.</summary>
public interface ISourceProvider
{
    /// <summary>
    /// Identifies which source implementation produced the records.
    /// </summary>
    string ProviderId { get; }
    /// <summary>
    /// Counts within the scope, so the total matches what a run with the same scope reads.
    /// </summary>
    Task<long> CountAsync(MigrationModule module, MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default);

    /// <summary>Live source connectivity/health test, not API destination test.</summary>
    Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default);
}
