namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>Lifecycle state of one module within a migration run.</summary>
public enum ModuleState
{
    /// <summary>
    /// Zero is the default, so a freshly created module state is pending.
    /// </summary>
    Pending = 0,
    Preparing = 1,
    Running = 2,
    Paused = 3,
    Completed = 4,
    /// <summary>
    /// Completed, Failed, Cancelled and Skipped are end states; Paused can resume.
    /// </summary>
    Failed = 5,
    Cancelled = 6,
    Skipped = 7
}
