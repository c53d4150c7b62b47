using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Profiles;
using CalbeLor.LegacyMigrator.Core.Sessions;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;
using Microsoft.Data.SqlClient;
using Serilog;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Executes the migration module by module and reports progress to any
/// number of observers (UI, log, tests).
/// </summary>
/// <remarks>
/// One instance drives one run at a time; it is the object the UI holds
/// onto between <c>Start</c> and <c>Stop</c>.
/// <see cref="RunAsync"/> may be invoked again on the same instance once
/// the previous run has finished. Module trackers and issues are rebuilt at
/// the start of every run; pausing and progress observers survive the restart.
/// Modules run one at a time in dependency order, because most of them
/// depend on identifier mappings produced by the module before them.
/// </remarks>
public sealed class MigrationRunner : IDisposable
{
    /// <summary>The source profile that supplies the per-module migrators.</summary>
    private readonly IMigrationSourceProfile _sourceProfile = ValviViaToCalbelorProfile.Instance;

    /// <summary>
    /// Created once per instance and never reset, so a pause requested before or between runs still
    /// applies to the next run.
    /// </summary>
    private readonly PauseTokenSource _pause = new();
    /// <summary>
    /// Rebuilt at the start of every run with one entry per enum value, so snapshots always list
    /// every module. Replaced rather than cleared, so a Pause or Resume publishing meanwhile reads
    /// a whole dictionary.
    /// </summary>
    private Dictionary<MigrationModule, ModuleProgressTracker> _trackers = new();
    /// <summary>
    /// Beyond 100,000 issues the collector keeps counting but stops storing, which is why the
    /// result carries both the list and TotalCount.
    /// </summary>
    private IssueCollector _issues = new(maxRetained: 100_000);

    private Guid _runId;
    private MigrationCheckpointStore? _checkpoints;

    /// <summary>
    /// Raised roughly every 400 ms while a module is running, on pause and
    /// resume, and once more when the run finishes. UI consumers must
    /// marshal onto their own dispatcher.
    /// </summary>
    public event EventHandler<MigrationProgressSnapshot>? ProgressChanged;

    /// <summary>True when the current run has been asked to pause.</summary>
    public bool IsPaused => _pause.IsPaused;

    /// <summary>Collected validation issues for the active or most recent run.</summary>
    public IssueCollector Issues => _issues;

    /// <summary>
    /// Requests a pause of the current run.
    /// </summary>
    public void Pause()
    {
        // Publishes at once so observers see the paused flag without waiting for the next timer
        // tick.
        _pause.Pause();
        Publish();
    }

    /// <summary>Resumes a paused run.</summary>
    public void Resume()
    {
        _pause.Resume();
        Publish();
    }

    /// <summary>Releases resources; do not call while a run is in flight.</summary>
    public void Dispose() => _pause.Dispose();

    /// <summary>
    /// Runs the migration to completion, cancellation or failure.
    /// </summary>
    public async Task<MigrationRunResult> RunAsync(
        MigrationProfile profile,
        MigrationEnvironment environment,
        CancellationToken cancellationToken = default,
        SyncScope? syncScope = null,
        ISynchronizationCheckpointStore? checkpointStore = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(environment);

        var started = DateTimeOffset.UtcNow;
        // A synchronization runs the scope's modules with the scope's batch size.
        if (syncScope is not null) profile = SynchronizationEngine.ScopedProfile(profile, syncScope);
        // A dry run promotes the codes it stages into its own copy of the lookups, never the caller's.
        if (profile.Options.DryRun) environment = environment.ForDryRun();
        // Dependency order matters because later modules read identifier mappings written by
        // earlier ones.
        var modules = ModuleDependencyGraph.Order(profile.Options.SelectedModules).ToList();

        // Must precede the ledger and checkpoint writes below, which need these tables. A dry run
        // writes none of them.
        if (!profile.Options.DryRun)
            await MigrationSchemaBootstrap.EnsureAsync(environment.TargetConnectionString, cancellationToken)
                .ConfigureAwait(false);

        var ledger = new MigrationLedger(environment.TargetConnectionString);
        _checkpoints = profile.Options.DryRun ? null : new MigrationCheckpointStore(environment.TargetConnectionString);
        _issues = new IssueCollector(maxRetained: 100_000);

        // Unselected modules are marked Skipped here so MarkUnfinished leaves them alone.
        var trackers = new Dictionary<MigrationModule, ModuleProgressTracker>();
        foreach (var module in Enum.GetValues<MigrationModule>())
        {
            var tracker = new ModuleProgressTracker(module);
            if (!modules.Contains(module))
            {
                tracker.SetState(ModuleState.Skipped, "Not selected");
            }

            trackers[module] = tracker;
        }

        _trackers = trackers;

        _runId = profile.Options.DryRun ? Guid.NewGuid() : await ledger.StartRunAsync(
            environment.TenantId,
            profile.Source.Database,
            modules,
            profile.Options.DryRun,
            ToolVersion,
            cancellationToken).ConfigureAwait(false);

        // The committed run id only exists once the run start has been
        // written, so the first checkpoint goes here and not at the top.
        await TrySaveCheckpointAsync(
            environment.TenantId,
            default,
            0,
            MigrationPipelinePhase.Migrating,
            "Running",
            cancellationToken).ConfigureAwait(false);

        var statusRules = StatusMappingRules.LoadOrDefault();
        var context = environment.CreateContext(profile, _runId, _issues, statusRules, syncScope);

        Exception? failure = null;
        bool cancelled = false;
        MigrationModule? current = null;
        var escalationDisabled = false;

        // The index checks, cursor loading and target settings run inside the try, so a
        // cancellation or failure while they run still completes the run in the ledger.
        try
        {
            if (profile.Options.CreateSourceIndexes && !profile.Options.DryRun)
            {
                try
                {
                    // Failures here only log a warning; the exception filter still lets cancellation
                    // reach the run's cancellation handler below.
                    var missing = await SourceIndexAdvisor.FindMissingAsync(
                            environment.SourceConnectionString, modules, cancellationToken)
                        .ConfigureAwait(false);

                    if (missing.Count > 0)
                    {
                        Log.Warning(
                            "Legacy database is missing {Count} index(es) the extractors rely on; building them first: {Indexes}",
                            missing.Count,
                            string.Join(", ", missing.Select(i => $"{i.Table}({i.Column})")));
                        await SourceIndexAdvisor.CreateAsync(
                                environment.SourceConnectionString, missing, null, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "Could not check the legacy database for extractor indexes; continuing without them.");
                }
            }

            // Stored cursors apply only to full runs that write; scoped synchronizations and dry runs
            // start from the beginning. Cursors for unselected modules are ignored.
            if (syncScope is null && profile.Options.ResumeFromLastPosition && !profile.Options.DryRun)
            {
                var cursors = await ledger.LoadCursorsAsync(cancellationToken).ConfigureAwait(false);
                foreach (var (module, cursor) in cursors)
                {
                    if (!modules.Contains(module)) continue;

                    context.SetResumeCursor(module, cursor);
                    Log.Information("{Module}: resuming after source position {Cursor}.", module, cursor);
                }
            }

            Log.Information(
                "Migration run {RunId} started against tenant {TenantId} with modules {Modules}. Dry run: {DryRun}. Profile: {Profile}.",
                _runId,
                environment.TenantId,
                string.Join(", ", modules),
                profile.Options.DryRun,
                _sourceProfile.ProfileId);

            // Target key indexes and lock escalation are handled once per run
            // rather than on every batch.
            // A dry run changes nothing on the target: no indexes, no lock settings, no statistics.
            if (!profile.Options.DryRun)
            {
                try
                {
                    var missingIndexes = await DestinationKeyIndexes.FindMissingAsync(
                            environment.TargetConnectionString, modules, cancellationToken)
                        .ConfigureAwait(false);

                    if (missingIndexes.Count > 0)
                    {
                        Log.Warning(
                            "Target is missing {Count} natural-key index(es) the skip probe relies on; building them first: {Tables}",
                            missingIndexes.Count,
                            string.Join(", ", missingIndexes.Select(m => $"{m.Table}({m.KeyColumn})")));

                        await DestinationKeyIndexes.CreateAsync(
                                environment.TargetConnectionString, missingIndexes, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                catch (SqlException ex)
                {
                    // Only SqlException is absorbed; cancellation and other errors end the run below.
                    Log.Warning(ex, "Could not build target natural-key indexes; skip probes will scan.");
                }

                try
                {
                    await TargetLockEscalation.DisableAsync(
                            environment.TargetConnectionString, modules, cancellationToken)
                        .ConfigureAwait(false);
                    // Set only after a successful disable, so the restore below never runs on tables
                    // whose escalation was not changed.
                    escalationDisabled = true;
                }
                catch (SqlException ex)
                {
                    Log.Warning(ex, "Could not disable lock escalation on the target tables; other writers may wait on large batches.");
                }
            }

            foreach (var module in modules)
            {
                // Checked between modules so a cancel requested after a module finishes is caught
                // before the next starts.
                cancellationToken.ThrowIfCancellationRequested();

                // Incremental synchronizations continue from each module's
                // last successful checkpoint.
                var moduleContext = context;
                SynchronizationCheckpoint? checkpoint = null;
                // A per-module context is built only for since-last-successful syncs with a store;
                // every other run shares one context.
                if (syncScope is not null
                    && syncScope.DateStrategy == DateStrategy.SinceLastSuccessful
                    && checkpointStore is not null)
                {
                    checkpoint = await checkpointStore.LoadAsync(
                            environment.TenantId, syncScope.ConfigId, module, cancellationToken)
                        .ConfigureAwait(false);
                    moduleContext = environment.CreateContext(
                        profile, _runId, _issues, statusRules, syncScope, checkpoint);
                }

                current = module;
                await RunModuleAsync(moduleContext, module, cancellationToken).ConfigureAwait(false);
                // The checkpoint moves only after its module succeeded, and never on a dry run.
                if (checkpoint is not null && !profile.Options.DryRun)
                    await checkpointStore!.SaveAsync(checkpoint.Advance(_trackers[module].Snapshot(), started), cancellationToken).ConfigureAwait(false);
                // The sequence saved is the module's last completed batch. A failed save, even a
                // cancelled one, is swallowed; the next loop check picks up the cancellation.
                await TrySaveCheckpointAsync(
                    environment.TenantId, module, LastBatch(module), MigrationPipelinePhase.Migrating, "Running",
                    cancellationToken).ConfigureAwait(false);
            }

            await TrySaveCheckpointAsync(
                environment.TenantId, current, LastBatch(current),
                MigrationPipelinePhase.Completed, "Completed", cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            // Modules that already finished keep their state; only those still pending or running
            // become Cancelled.
            MarkUnfinished(ModuleState.Cancelled, "Stopped by the operator");
            // Uses CancellationToken.None because the run token has already fired and would abort
            // this last write.
            await TrySaveCheckpointAsync(
                environment.TenantId, current, LastBatch(current),
                MigrationPipelinePhase.Cancelled, "Cancelled", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is kept rather than rethrown; callers find it in the result's Error.
            failure = ex;
            MarkUnfinished(ModuleState.Failed, ex.Message);
            Log.Error(ex, "Migration run {RunId} aborted.", _runId);
            await TrySaveCheckpointAsync(
                environment.TenantId, current, LastBatch(current),
                MigrationPipelinePhase.Failed, "Failed", CancellationToken.None).ConfigureAwait(false);
        }

        // Outside the try, so escalation is restored after cancellation and failure as well.
        if (escalationDisabled)
        {
            try
            {
                await TargetLockEscalation.RestoreAsync(
                        environment.TargetConnectionString, modules, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                Log.Warning(ex, "Could not restore lock escalation on the target tables; row locks only is harmless.");
            }
        }

        if (!profile.Options.DryRun)
        {
            try
            {
                // Runs after cancellation or failure too, covering whatever rows were written.
                var refreshed = await TargetStatistics.UpdateAsync(
                        environment.TargetConnectionString, modules, CancellationToken.None)
                    .ConfigureAwait(false);
                Log.Information("Statistics refreshed on {Count} target table(s).", refreshed);
            }
            catch (SqlException ex)
            {
                Log.Warning(ex,
                    "Could not refresh statistics on the target tables; run manually:{NewLine}{Script}",
                    Environment.NewLine,
                    TargetStatistics.Script(modules));
            }
        }

        // Includes cleanup and statistics time, not just module work.
        var elapsed = DateTimeOffset.UtcNow - started;
        var snapshots = _trackers.Values
            .OrderBy(t => t.Module)
            .Select(t => t.Snapshot())
            .ToList();

        if (!profile.Options.DryRun)
            await CompleteLedgerAsync(ledger, snapshots, cancelled, failure).ConfigureAwait(false);

        // Final publish after the ledger write so observers get every module's terminal state.
        Publish();

        return new MigrationRunResult(
            _runId,
            snapshots,
            _issues.Snapshot(),
            cancelled,
            failure,
            elapsed,
            _issues.TotalCount);
    }

    private async Task RunModuleAsync(
        MigrationRunContext context,
        MigrationModule module,
        CancellationToken cancellationToken)
    {
        var migrator = _sourceProfile.CreateMigrator(module);
        var tracker = _trackers[module];

        tracker.SetState(ModuleState.Preparing, "Counting source rows");
        Publish();

        var total = await migrator.CountSourceAsync(context, cancellationToken).ConfigureAwait(false);
        tracker.SetTotal(total);
        Publish();

        // Publish on its own timer rather than per row, so a hot loop never
        // marshals a progress event onto the UI thread.
        using var ticker = new Timer(_ => Publish(), state: null, dueTime: 400, period: 400);

        try
        {
            // Pausing is honoured only through this token; the runner itself never blocks.
            await migrator.RunAsync(context, tracker, _pause.Token, cancellationToken).ConfigureAwait(false);
            tracker.SetState(ModuleState.Completed, "Finished");
        }
        catch (OperationCanceledException)
        {
            tracker.SetState(ModuleState.Cancelled, "Stopped");
            // Rethrown so RunAsync stops the module loop and marks the remaining modules.
            throw;
        }
        catch (Exception ex)
        {
            tracker.SetState(ModuleState.Failed, ex.Message);
            throw;
        }
        finally
        {
            Publish();
        }
    }

    private int LastBatch(MigrationModule? module) => module is { } m ? _trackers[m].BatchesRecorded : 0;

    private static string ToolVersion =>
        typeof(MigrationRunner).Assembly.GetName().Version?.ToString() ?? "unknown";

    private async Task TrySaveCheckpointAsync(
        string tenantId,
        MigrationModule? module,
        int sequence,
        MigrationPipelinePhase phase,
        string status,
        CancellationToken cancellationToken)
    {
        // Null only before the first run assigns the store.
        if (_checkpoints is null)
        {
            return;
        }

        try
        {
            await _checkpoints.SaveAsync(new MigrationCheckpoint
            {
                RunId = _runId,
                TenantId = tenantId,
                CurrentModule = module,
                LastSuccessfulBatchSequence = sequence,
                Phase = phase,
                Status = status,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A checkpoint failure must never turn a good migration into a bad one.
            Log.Warning(ex, "Failed to persist checkpoint for run {RunId}.", _runId);
        }
    }

    private void MarkUnfinished(ModuleState state, string stage)
    {
        foreach (var tracker in _trackers.Values)
        {
            var snapshot = tracker.Snapshot();
            // Terminal states are never overwritten, so a module that failed keeps its own
            // message.
            if (snapshot.State is ModuleState.Completed or ModuleState.Failed or ModuleState.Skipped or ModuleState.Cancelled)
            {
                continue;
            }

            tracker.SetState(state, stage);
        }
    }

    private async Task CompleteLedgerAsync(
        MigrationLedger ledger,
        IReadOnlyList<ModuleProgress> snapshots,
        bool cancelled,
        Exception? failure)
    {
        var outcome = DescribeOutcome(cancelled, failure);
        // N0 uses the current culture, e.g. 12345 becomes "12,345" under en-US.
        var summary = $"{snapshots.Sum(s => s.Succeeded):N0} migrated, " +
                      $"{snapshots.Sum(s => s.Failed):N0} quarantined, " +
                      $"{snapshots.Sum(s => s.Skipped):N0} already present. " +
                      $"{_issues.ErrorCount:N0} error(s), {_issues.WarningCount:N0} warning(s).";

        try
        {
            // CancellationToken.None so the outcome is recorded even when the run was cancelled.
            await ledger.CompleteRunAsync(_runId, outcome, summary, CancellationToken.None).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            Log.Warning(ex, "Could not record the completion of run {RunId}.", _runId);
        }
    }

    /// <summary>
    /// A failure outranks cancellation when describing the outcome.
    /// </summary>
    private static string DescribeOutcome(bool cancelled, Exception? failure) =>
        failure is not null ? "Failed" : cancelled ? "Cancelled" : "Completed";

    private void Publish()
    {
        // Snapshots are ordered by enum value so observers get a stable module order.
        var snapshot = new MigrationProgressSnapshot(
            _runId,
            _trackers.Values.OrderBy(t => t.Module).Select(t => t.Snapshot()).ToList(),
            _pause.IsPaused,
            _issues.ErrorCount,
            _issues.WarningCount);

        // Raised on whichever thread called Publish: the run, the timer or a Pause or Resume
        // caller.
        ProgressChanged?.Invoke(this, snapshot);
    }
}
