using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>
/// Consultation point for the standstill-drill fault injector. When no drill is
/// configured, <see cref="NullMigrationFaultInjector"/> is used instead of a null
/// reference.
///
/// Two separate methods, not one with a parameter: one decides whether a batch
/// fails, the other whether a single document is skipped.
/// </summary>
public interface IMigrationFaultInjector
{
    /// <summary>
    /// Sequence is the batch number within the module, letting a drill fail one chosen batch.
    /// </summary>
    bool ShouldFailBatch(MigrationModule module, int sequence);
    /// <summary>
    /// Keyed by source key so a drill can skip one specific document.
    /// </summary>
    bool ShouldSkipDocument(MigrationModule module, string sourceKey);
}
