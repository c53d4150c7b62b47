namespace CalbeLor.LegacyMigrator.Core.Observability;

/// <summary>
/// A single diagnosis tacked onto a progress snapshot when throughput collapses.
/// Read by the Assistant, which may recommend a change of settings; nothing here
/// acts on it.
/// </summary>
public enum MigrationBottleneck
{
    /// <summary>
    /// Used when no single stage can be blamed for the slowdown.
    /// </summary>
    Unknown = 0,
    SourceRead = 1,
    Transform = 2,
    Network = 3,
    TargetWrite = 4
}
