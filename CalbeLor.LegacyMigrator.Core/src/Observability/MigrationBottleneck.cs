namespace CalbeLor.LegacyMigrator.Core.Observability;

/// <summary>
/// A single diagnosis tacked onto a progress snapshot when throughput collapses.
/// Exposed to the Assistant (v8.3.7) which may log or throttle automatically but
/// remains a pure signal layer here.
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
