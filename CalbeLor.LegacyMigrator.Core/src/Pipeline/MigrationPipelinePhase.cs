namespace CalbeLor.LegacyMigrator.Core.Pipeline;

/// <summary>
/// Package/state phases used by the release-grade product architecture.
/// A historical migrator run may retain its original interactive state machine;
/// pipeline contracts still speak in package-centric phases so sync and reporting
/// literals converge onto a shared vocabulary.
/// </summary>
public enum MigrationPipelinePhase
{
    /// <summary>
    /// Created is zero, so a new pipeline starts here by default.
    /// </summary>
    Created = 0,
    Discovering = 1,
    Profiling = 2,
    Validating = 3,
    Ready = 4,
    /// <summary>
    /// Dry run precedes confirmation, so nothing is written until an operator agrees.
    /// </summary>
    DryRun = 5,
    AwaitingConfirmation = 6,
    Migrating = 7,
    Verifying = 8,
    Reconciling = 9,
    Completed = 10,
    Failed = 11,
    /// <summary>
    /// Some modules or documents finished while others failed.
    /// </summary>
    PartiallyCompleted = 12,
    Cancelled = 13,
    /// <summary>
    /// Only reachable for records the ledger can undo, per the rollback capability.
    /// </summary>
    RolledBack = 14,
    Paused = 15,
    /// <summary>
    /// A rollback was asked for but the rollback capability does not allow it.
    /// </summary>
    RollbackBlocked = 16
}
