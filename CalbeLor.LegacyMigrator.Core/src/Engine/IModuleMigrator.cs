using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// One migrator per module; the engine orders modules by their declared dependencies.
/// </summary>
public interface IModuleMigrator
{
    MigrationModule Module { get; }
    /// <summary>
    /// Modules listed here must finish before this one starts.
    /// </summary>
    IReadOnlyList<MigrationModule> DependsOn { get; }
    /// <summary>
    /// Counts feed progress totals before the run starts.
    /// </summary>
    Task<long> CountSourceAsync(MigrationRunContext context, CancellationToken cancellationToken);

    /// <summary>
    /// Executes one module. <paramref name="pause"/> is checked only at safe
    /// source/task boundaries and never while a target batch is in flight.
    /// </summary>
    Task RunAsync(
        MigrationRunContext context,
        ModuleProgressTracker tracker,
        PauseToken pause,
        CancellationToken cancellationToken);
}
