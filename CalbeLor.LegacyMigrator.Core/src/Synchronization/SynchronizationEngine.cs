using System.Collections.Concurrent;
using System.Text.Json;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Security;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.Synchronization.Providers;
using CalbeLor.LegacyMigrator.Core.Validation;
using Serilog;

namespace CalbeLor.LegacyMigrator.Core.Synchronization;

/// <summary>
/// Runs one synchronization job: takes the scope's modules (refusing a job that overlaps a running one),
/// hands the scope to the destination provider chosen by <see cref="SyncScope.Destination"/>, moves the job
/// through its statuses and records it in the job history. Validate-only and preview runs write nothing to
/// the destination and move no checkpoint; checkpoints move per module only when that module succeeded.
/// </summary>
/// <param name="destinations">Providers to use instead of the built-in one for their kind.</param>
public sealed class SynchronizationEngine(params IDestinationProvider[] destinations) : ISynchronizationEngine
{
    /// <summary>The job history keeps at most this many record audits per job; the run's issues hold the rest.</summary>
    private const int MaxRecordAudits = 1000;

    /// <summary>Shared by every engine in the process (the pages and the service each create one).</summary>
    private static readonly ConcurrentDictionary<MigrationModule, Guid> ModuleLocks = new();

    private static readonly ConcurrentDictionary<Guid, CancellationTokenSource> RunningJobs = new();

    public event EventHandler<SynchronizationJob>? JobProgressChanged;

    public SynchronizationJob CurrentJob { get; private set; } = new();

    internal static bool IsRunning(Guid jobId) => RunningJobs.ContainsKey(jobId);

    /// <summary>A dry run of the same scope, recorded nowhere.</summary>
    public async Task<SyncPreviewResult> PreviewAsync(MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default)
    {
        SynchronizationJob job = (await RunAsync(profile, scope, preview: true, cancellationToken).ConfigureAwait(false)).Job;
        if (job.Status == SynchronizationJobStatus.Cancelled) throw new OperationCanceledException(cancellationToken);
        if (job.Status == SynchronizationJobStatus.Failed) throw new InvalidOperationException(job.ErrorMessage);
        long updates = scope.UpsertMode is UpsertMode.Update or UpsertMode.Upsert ? job.RecordsSkipped : 0;
        return new SyncPreviewResult(job.RecordsDiscovered, job.RecordsInserted, job.RecordsSkipped, job.DuplicatesPrevented,
            job.ValidationFailures, updates,
            $"{job.RecordsDiscovered:N0} record(s) in scope: {job.RecordsInserted:N0} new, {job.RecordsSkipped:N0} already in the destination, " +
            $"{job.ValidationFailures:N0} would fail validation. Nothing was written.");
    }

    public Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default) =>
        RunAsync(profile, scope, preview: false, cancellationToken);

    public Task CancelAsync(Guid jobId, CancellationToken cancellationToken = default) =>
        RunningJobs.TryGetValue(jobId, out CancellationTokenSource? cts) ? cts.CancelAsync() : Task.CompletedTask;

    /// <summary>The profile a scoped run uses: the scope's modules and batch size, and a dry run when asked. The given profile is not changed.</summary>
    internal static MigrationProfile ScopedProfile(MigrationProfile profile, SyncScope scope, bool dryRun = false)
    {
        MigrationOptions options = JsonSerializer.Deserialize<MigrationOptions>(JsonSerializer.SerializeToUtf8Bytes(profile.Options))!;
        options.SelectedModules = [.. scope.EntityTypes];
        options.BatchSize = scope.BatchSize;
        options.DryRun |= dryRun;
        return new MigrationProfile
        {
            Name = profile.Name, Source = profile.Source, Target = profile.Target, Mappings = profile.Mappings,
            Api = profile.Api, ThirdPartyApi = profile.ThirdPartyApi, Options = options,
        };
    }

    private async Task<SynchronizationJobResult> RunAsync(MigrationProfile profile, SyncScope scope, bool preview, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(scope);
        var job = new SynchronizationJob { Scope = scope, TenantId = profile.Target.TenantId };
        if (!preview) CurrentJob = job;
        bool dryRun = preview || scope.PreviewOnly || scope.ValidateOnly || scope.UpsertMode == UpsertMode.ValidateOnly;
        ISynchronizationAuditService? audit = preview ? null : await OpenAuditAsync(profile, job, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<SyncRecordAudit> audits = [];
        IReadOnlyList<MigrationIssue> issues = [];
        IReadOnlyList<ModuleProgress>? modules = null;
        List<MigrationModule> locked = [];
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            foreach (MigrationModule module in scope.EntityTypes)
            {
                if (!ModuleLocks.TryAdd(module, job.JobId)) throw new InvalidOperationException(SyncErrorMessages.OverlappingJob(module));
                locked.Add(module);
            }

            RunningJobs[job.JobId] = cts;
            await AdvanceAsync(job, SynchronizationJobStatus.Retrieving, audit, preview).ConfigureAwait(false);
            IDestinationProvider provider = destinations.FirstOrDefault(d => d.Kind == scope.Destination)
                ?? (scope.Destination == SyncDestinationKind.RestApi ? new RestApiDestinationProvider() : new DatabaseDestinationProvider());
            SynchronizationJobResult result = await provider.ExecuteAsync(
                ScopedProfile(profile, scope, dryRun), scope, job, j => Raise(j, preview), cts.Token).ConfigureAwait(false);
            (audits, issues, modules) = (result.RecordAudits, result.Issues, result.ModuleBreakdown);
            await AdvanceAsync(job, SynchronizationJobStatus.Verifying, audit, preview).ConfigureAwait(false);
            foreach (SyncRecordAudit record in audit is null ? [] : audits.Take(MaxRecordAudits))
            {
                await audit!.AppendRecordAuditAsync(record, CancellationToken.None).ConfigureAwait(false);
            }

            // Rows already in the destination are never overwritten; in update modes they are reported as conflicts.
            if (scope.UpsertMode is UpsertMode.Update or UpsertMode.Upsert && job.RecordsSkipped > 0)
            {
                job.ErrorMessage ??= SyncErrorMessages.UpdateConflicts(job.RecordsSkipped);
            }

            job.Status = job.ValidationFailures > 0 || job.ErrorMessage is not null
                ? SynchronizationJobStatus.PartiallyCompleted
                : SynchronizationJobStatus.Completed;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            job.Status = SynchronizationJobStatus.Cancelled;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Synchronization job {JobId} failed.", job.JobId);
            job.Status = SynchronizationJobStatus.Failed;
            job.ErrorMessage = ConnectionStringRedactor.Redact(ex.Message);
        }
        finally
        {
            foreach (MigrationModule module in locked) ModuleLocks.TryRemove(KeyValuePair.Create(module, job.JobId));
            RunningJobs.TryRemove(job.JobId, out _);
        }

        job.CompletedUtc = DateTimeOffset.UtcNow;
        await AdvanceAsync(job, job.Status, audit, preview).ConfigureAwait(false);
        return new SynchronizationJobResult(job, audits, issues, job.Status == SynchronizationJobStatus.Completed, modules);
    }

    /// <summary>The target's history when the profile has a reachable target, else the local one.</summary>
    private static async Task<ISynchronizationAuditService> OpenAuditAsync(MigrationProfile profile, SynchronizationJob job, CancellationToken cancellationToken)
    {
        if (profile.Target.HasUsableConnection)
        {
            try
            {
                (string connectionString, job.TenantId) = await MigrationEnvironment.ResolveTargetAsync(profile, cancellationToken).ConfigureAwait(false);
                var audit = new SynchronizationAuditService(connectionString);
                await audit.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
                return audit;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "Target unreachable for the sync job history; job {JobId} is recorded locally only.", job.JobId);
            }
        }

        return new SynchronizationAuditService(null);
    }

    private async Task AdvanceAsync(SynchronizationJob job, SynchronizationJobStatus status, ISynchronizationAuditService? audit, bool preview)
    {
        job.Status = status;
        if (audit is not null)
        {
            try
            {
                await audit.SaveJobAsync(job, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A history write failure must not turn a good synchronization into a bad one.
                Log.Warning(ex, "Could not record synchronization job {JobId}.", job.JobId);
            }
        }

        Raise(job, preview);
    }

    private void Raise(SynchronizationJob job, bool preview)
    {
        if (!preview) JobProgressChanged?.Invoke(this, job);
    }
}
