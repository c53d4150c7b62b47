/*
 * Chooses where synchronization reads from and where it writes to. Create picks the legacy SQL
 * provider or the third-party provider from the profile's source kind, and Context builds a fresh
 * run context for each count. The two destination providers run the whole job: the database one
 * runs a DB-to-DB adapter with SQL-backed checkpoints, and the REST one runs an API session with
 * local checkpoints that it advances itself. Both feed runner snapshots through
 * DestinationProgress, which overwrites the job's counters, sets its status and builds the final
 * result and audits.
 */
using System.Runtime.ExceptionServices;
using CalbeLor.LegacyMigrator.Contracts;
using CalbeLor.LegacyMigrator.Core.Adapters;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Mapping;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;
using CalbeLor.LegacyMigrator.Core.ThirdPartyApi;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Providers;

/// <summary>Chooses the source provider by the profile's third-party source kind.</summary>
public static class SourceProviderFactory
{
    /// <summary>
    /// Any source kind other than ThirdPartyApi falls back to the legacy SQL provider.
    /// </summary>
    public static ISourceProvider Create(MigrationProfile profile) =>
        profile.ThirdPartyApi.SourceKind == SyncSourceKind.ThirdPartyApi ? new ThirdPartyApiSourceProvider() : new SqlSourceProvider();

    /// <summary>
    /// Each call makes a new run Guid and an empty IssueCollector, so issues from a count are never
    /// shared with another run.
    /// </summary>
    internal static MigrationRunContext Context(MigrationEnvironment environment, MigrationProfile profile, SyncScope scope) =>
        environment.CreateContext(profile, Guid.NewGuid(), new IssueCollector(), StatusMappingRules.LoadOrDefault(), scope);
}

/// <summary>The legacy SQL Server database.</summary>
internal sealed class SqlSourceProvider : ISourceProvider
{
    public string ProviderId => "mssql";

    public async Task<long> CountAsync(MigrationModule module, MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default)
    {
        // The environment is loaded again on every count, so each call reflects the profile as it
        // is now.
        MigrationEnvironment environment = await MigrationEnvironment.LoadAsync(profile, cancellationToken).ConfigureAwait(false);
        return await new LegacySqlDocumentSource()
            .CountAsync(module, SourceProviderFactory.Context(environment, profile, scope), cancellationToken).ConfigureAwait(false);
    }

    public async Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        ConnectionTestResult result = await ConnectionTester.TestSourceAsync(profile.Source.BuildConnectionString(), cancellationToken).ConfigureAwait(false);
        // A failed test is surfaced as an exception that carries the tester's message, rather than
        // as a return value.
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }
}

/// <summary>A third-party REST API, reached through <see cref="ThirdPartyApiSyncClient"/>.</summary>
internal sealed class ThirdPartyApiSourceProvider : ISourceProvider
{
    public string ProviderId => "third-party-api";

    public async Task<long> CountAsync(MigrationModule module, MigrationProfile profile, SyncScope scope, CancellationToken cancellationToken = default)
    {
        // The source is disposed in finally, so it is released even when the count throws or is
        // cancelled.
        var source = new ThirdPartyApiDocumentSource();
        try
        {
            return await source.CountAsync(module, SourceProviderFactory.Context(Environment(profile), profile, scope), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            source.Dispose();
        }
    }

    /// <summary>The source reads only the profile, the scope and the checkpoint date from its context: no database.</summary>
    internal static MigrationEnvironment Environment(MigrationProfile profile) => new()
    {
        SourceConnectionString = string.Empty, TargetConnectionString = string.Empty, TenantId = profile.Target.TenantId,
        TargetSchema = new SchemaCatalog(new()), LegacySchema = new SchemaCatalog(new()), Lookups = LookupCache.Empty,
    };

    /// <summary>Fetches one record of today's sent invoices.</summary>
    public async Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        // Passing null lets the client create its own HttpClient, and the using disposes it.
        using var client = new ThirdPartyApiSyncClient(null);
        // A one-record page of sent invoices for the current day, with no checkpoint date or
        // continuation token. It fails through the client's exceptions: proxy disabled, or a
        // non-success HTTP status.
        await client.FetchPageAsync(profile, MigrationModule.SentInvoices, new SyncScope { DateStrategy = DateStrategy.CurrentDay },
            1, 1, null, null, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Writes straight to the tenant database through the migration runner, with the scope and SQL checkpoints.</summary>
public sealed class DatabaseDestinationProvider : IDestinationProvider
{
    public SyncDestinationKind Kind => SyncDestinationKind.Database;

    /// <summary>
    /// The tuple's second element is discarded; only the resolved connection string is tested.
    /// </summary>
    public async Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        (string connectionString, _) = await MigrationEnvironment.ResolveTargetAsync(profile, cancellationToken).ConfigureAwait(false);
        ConnectionTestResult result = await ConnectionTester.TestTargetAsync(connectionString, cancellationToken).ConfigureAwait(false);
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }

    public async Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, SynchronizationJob job, Action<SynchronizationJob>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // Rejected before any environment is loaded or any connection is opened.
        if (scope.SourceKind == SyncSourceKind.ThirdPartyApi)
            throw new NotSupportedException("A third-party source synchronizes only through the REST API destination; choose the REST API destination.");
        MigrationEnvironment environment = await MigrationEnvironment.LoadAsync(profile, cancellationToken).ConfigureAwait(false);
        // Set before the run starts, so every progress callback already carries the tenant.
        job.TenantId = environment.TenantId;
        using var adapter = new DbToDbMigrationAdapter();
        adapter.ProgressChanged += (_, snapshot) => DestinationProgress.Track(job, snapshot, profile, onProgress);
        // This store has the target connection string, so checkpoints go to the SQL table as well
        // as the local file.
        MigrationRunResult result = await adapter.RunAsync(
            profile, environment, cancellationToken, scope, new SynchronizationCheckpointStore(environment.TargetConnectionString)).ConfigureAwait(false);
        // ExceptionDispatchInfo rethrows the runner's error with its original stack trace. An
        // error takes priority over cancellation.
        if (result.Error is not null) ExceptionDispatchInfo.Throw(result.Error);
        if (result.WasCancelled) throw new OperationCanceledException(cancellationToken);
        // A last recount from the final module list, so the result does not depend on the last
        // progress snapshot having arrived.
        DestinationProgress.Count(job, result.Modules);
        return DestinationProgress.Result(job, result.Issues, result.Modules);
    }
}

/// <summary>
/// Uploads the scope's documents, from the legacy database or the third-party source, through the Secure Migration
/// API; checkpoints for incremental scopes are kept locally.
/// </summary>
public sealed class RestApiDestinationProvider : IDestinationProvider
{
    public SyncDestinationKind Kind => SyncDestinationKind.RestApi;

    public async Task TestConnectionAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        using var client = new ApiMigrationClientAdapter();
        MigrationHandshakeDto handshake = await client.HandshakeAsync(profile, cancellationToken).ConfigureAwait(false);
        if (!handshake.Compatible) throw new InvalidOperationException(string.Join(" ", handshake.Messages));
    }

    public async Task<SynchronizationJobResult> ExecuteAsync(MigrationProfile profile, SyncScope scope, SynchronizationJob job, Action<SynchronizationJob>? onProgress = null, CancellationToken cancellationToken = default)
    {
        // The third-party path needs no database; the SQL path loads only the source side for the
        // API client.
        bool thirdParty = scope.SourceKind == SyncSourceKind.ThirdPartyApi;
        MigrationEnvironment environment = thirdParty
            ? ThirdPartyApiSourceProvider.Environment(profile)
            : await MigrationEnvironment.LoadSourceForApiClientAsync(profile, cancellationToken).ConfigureAwait(false);
        using var documents = thirdParty ? new ThirdPartyApiDocumentSource() : null;
        using var client = new ApiMigrationClientAdapter(documents: documents);
        // Parameterless store: checkpoints for this destination are kept only in checkpoints.json.
        var store = new SynchronizationCheckpointStore();
        Guid migrationId = (await client.CreateSessionAsync(profile, cancellationToken).ConfigureAwait(false)).MigrationId;
        IReadOnlyList<ModuleProgress> modules = [];
        // Keeps the latest module list from each snapshot; checkpoint advancing and the result
        // below use it after the run.
        var progress = new InlineProgress(snapshot =>
        {
            modules = snapshot.Modules;
            DestinationProgress.Track(job, snapshot, profile, onProgress);
        });
        MigrationSessionDto session = await client.RunAsync(profile, environment, migrationId, progress, cancellationToken, scope, store).ConfigureAwait(false);
        switch (session.Status)
        {
            case MigrationSessionStatus.Cancelled: throw new OperationCanceledException(cancellationToken);
            // The message points at the batch after the last one that succeeded. For example,
            // LastSuccessfulBatchSequence 4 gives 5, and a null sequence gives 1.
            case MigrationSessionStatus.FailedResumable: throw new InvalidOperationException(SyncErrorMessages.NetworkFailure((session.LastSuccessfulBatchSequence ?? 0) + 1));
            case MigrationSessionStatus.CompletedWithMismatch:
                // A mismatch does not throw: the job keeps running, with a warning message and
                // with its counters and checkpoints still updated.
                job.ErrorMessage = "The destination totals did not match the source after the upload; review the reconciliation before relying on it.";
                break;
        }

        // Keeps whichever is larger, the session's totals or the progress counters. For example,
        // progress inserted 90 and the session reported 100, so 100 is kept. Processed is then
        // raised to at least inserted + skipped + failures.
        job.RecordsInserted = Math.Max(job.RecordsInserted, session.SuccessfulRecords);
        job.ValidationFailures = Math.Max(job.ValidationFailures, session.FailedRecords);
        job.RecordsProcessed = Math.Max(job.RecordsProcessed, job.RecordsInserted + job.RecordsSkipped + job.ValidationFailures);
        // Checkpoints move only for incremental scopes on real runs, and only for modules that
        // reached Completed. A failed or unfinished module keeps its old checkpoint, so it is
        // retried from there.
        if (scope.DateStrategy == DateStrategy.SinceLastSuccessful && !profile.Options.DryRun)
        {
            foreach (ModuleProgress done in modules.Where(m => m.State == ModuleState.Completed))
            {
                // The load returns a blank checkpoint when none exists yet, and Advance is given
                // the job's start time.
                SynchronizationCheckpoint checkpoint = await store.LoadAsync(environment.TenantId, scope.ConfigId, done.Module, cancellationToken).ConfigureAwait(false);
                await store.SaveAsync(checkpoint.Advance(done, job.StartedUtc), cancellationToken).ConfigureAwait(false);
            }
        }

        return DestinationProgress.Result(job, client.LastRunIssues, modules);
    }
}

/// <summary>Job counters and status from runner progress, shared by the destinations.</summary>
internal static class DestinationProgress
{
    public static void Track(SynchronizationJob job, MigrationProgressSnapshot snapshot, MigrationProfile profile, Action<SynchronizationJob>? onProgress)
    {
        // Each snapshot replaces the counters completely with fresh sums; nothing is incremented.
        Count(job, snapshot.Modules);
        // The status changes only while some module is running; otherwise the job's current status
        // is left as it is.
        if (snapshot.Modules.Any(m => m.State == ModuleState.Running))
        {
            job.Status = profile.Options.DryRun ? SynchronizationJobStatus.Validating : SynchronizationJobStatus.Synchronizing;
        }

        onProgress?.Invoke(job);
    }

    /// <summary>
    /// Sums each counter across all modules; an empty list sets every counter to zero.
    /// </summary>
    public static void Count(SynchronizationJob job, IReadOnlyList<ModuleProgress> modules)
    {
        job.RecordsDiscovered = modules.Sum(m => m.Total);
        job.RecordsProcessed = modules.Sum(m => m.Processed);
        job.RecordsInserted = modules.Sum(m => m.Succeeded);
        job.RecordsSkipped = modules.Sum(m => m.Skipped);
        job.DuplicatesPrevented = modules.Sum(m => m.DuplicatesPrevented);
        job.ValidationFailures = modules.Sum(m => m.Failed);
    }

    /// <summary>Record audits are the records the run raised an error for.</summary>
    public static SynchronizationJobResult Result(SynchronizationJob job, IReadOnlyList<MigrationIssue> issues, IReadOnlyList<ModuleProgress> modules)
    {
        // Only Error issues that name a source key become audits; warnings and issues without a
        // key are still passed through in the result's issue list. Rules not listed map to
        // ValidationFailed.
        List<SyncRecordAudit> audits = issues
            .Where(i => i.Severity == IssueSeverity.Error && !string.IsNullOrWhiteSpace(i.SourceKey))
            .Select(i => new SyncRecordAudit(job.JobId, i.Module, i.SourceKey, i.Rule switch
                {
                    MigrationIssue.Rules.WriteFailed => SyncRecordOperation.Failed,
                    MigrationIssue.Rules.DuplicateKey => SyncRecordOperation.DuplicatePrevented,
                    MigrationIssue.Rules.AlreadyInDestination => SyncRecordOperation.Skipped,
                    _ => SyncRecordOperation.ValidationFailed,
                }, "Failed", i.Message, DateTimeOffset.UtcNow))
            .ToList();
        // The job counts as successful when there were no validation failures; a
        // completed-with-mismatch job therefore still counts as successful.
        return new SynchronizationJobResult(job, audits, issues, job.ValidationFailures == 0, modules);
    }
}

/// <summary>Reports on the caller's thread, so the last snapshot is in before the run returns.</summary>
file sealed class InlineProgress(Action<MigrationProgressSnapshot> report) : IProgress<MigrationProgressSnapshot>
{
    /// <summary>
    /// The delegate is called directly, with no SynchronizationContext posting as Progress&lt;T&gt;
    /// would do, so each snapshot is handled before Report returns.
    /// </summary>
    public void Report(MigrationProgressSnapshot value) => report(value);
}
