using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>
/// Null Object for <see cref="IMigrationFaultInjector"/>: no drill is ever
/// configured, so callers do not have to null-check before consulting it.
/// </summary>
public sealed class NullMigrationFaultInjector : IMigrationFaultInjector
{
    /// <summary>
    /// Shared stateless instance; both answers are constant, so no per-run copy is needed.
    /// </summary>
    public static NullMigrationFaultInjector Instance { get; } = new();

    /// <summary>
    /// Always false, so no batch is ever failed by this injector.
    /// </summary>
    public bool ShouldFailBatch(MigrationModule module, int sequence) => false;

    /// <summary>
    /// Always false, so every document passes through.
    /// </summary>
    public bool ShouldSkipDocument(MigrationModule module, string sourceKey) => false;
}
