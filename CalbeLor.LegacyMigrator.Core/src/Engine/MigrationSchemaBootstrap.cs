using CalbeLor.LegacyMigrator.Core.Sessions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Creates the migrator's own metadata tables if they do not exist yet.
/// </summary>
public static class MigrationSchemaBootstrap
{
    /// <summary>Schema version stamp for the migrator's metadata tables.</summary>
    public const string SchemaStamp = "migration-schema-v1";

    /// <summary>
    /// Creates the run ledger, the checkpoint table and the synchronization
    /// audit and checkpoint tables this migrator owns, if they do not exist yet.
    /// </summary>
    public static async Task EnsureAsync(
        string connectionString,
        CancellationToken cancellationToken = default)
    {
        // A blank connection string creates nothing and raises no error.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return; // nothing to bootstrap without a target connection
        }

        // Tables are created one after another; a failure stops the remaining ones from being
        // created.
        await new MigrationLedger(connectionString)
            .EnsureCreatedAsync(cancellationToken)
            .ConfigureAwait(false);

        await new MigrationCheckpointStore(connectionString)
            .EnsureCreatedAsync(cancellationToken)
            .ConfigureAwait(false);

        await new SynchronizationAuditService(connectionString)
            .EnsureCreatedAsync(cancellationToken)
            .ConfigureAwait(false);

        await new SynchronizationCheckpointStore(connectionString)
            .EnsureCreatedAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
