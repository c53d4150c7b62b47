/*
 * Estimates what a migration would produce. It first makes a copy of the profile with DryRun
 * forced on. It then walks the selected modules in the order the dependency graph returns, and
 * extracts each module's documents. Documents are dropped when the fault injector or the
 * organisation filter says so. The rest are grouped into batches and processed through
 * MigrationModuleFactory. Per-batch counts, UTF-8 byte sizes and at most one preview card per
 * batch are summed into a single estimate. A second path sums persisted batch tuples instead. Sync
 * previews are handed to a new SynchronizationEngine.
 */
using System.Text;
using CalbeLor.LegacyMigrator.Core.Abstractions;
using CalbeLor.LegacyMigrator.Contracts;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Host;
using CalbeLor.LegacyMigrator.Core.Migrators;
using CalbeLor.LegacyMigrator.Core.Pipeline;
using CalbeLor.LegacyMigrator.Core.Synchronization;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.Transform;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.DryRun;

/// <summary>Runs extract + transform + dependency validation without source/API mutation.</summary>
public static class DryRunEstimator
{
    /// <summary>
    /// Each batch is offered previewLimit minus the cards so far and adds at most one card, so the
    /// preview stops growing at previewLimit; a limit of zero or less yields no cards.
    /// ExpectedUpdates and ExpectedConflicts are always 0.
    /// </summary>
    public static async Task<(MigrationDryRunEstimateDto Estimate, IReadOnlyList<DryRunPreviewCard> Preview)> EstimateAsync(
        MigrationProfile profile,
        MigrationEnvironment environment,
        int previewLimit = 12,
        CancellationToken cancellationToken = default,
        IMigrationFaultInjector? faultInjector = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(environment);
        // Replacing null with the shared no-op instance lets every later call skip null checks.
        faultInjector ??= NullMigrationFaultInjector.Instance;
        // The copy keeps the caller's profile unchanged while every module sees DryRun set to
        // true.
        var dryProfile = CloneWithDryRun(profile);
        // One collector is shared with the context for the whole run and read once at the end for
        // DependencyIssues.
        var issues = new IssueCollector(maxRetained: 100_000);
        // The same sampler feeds the context and the preview cards, which take only the last six
        // entries for their module.
        var lineage = new TransformLineageSampler(maxSamples: 80);
        var runId = Guid.NewGuid();
        var mappings = StatusMappingRules.LoadOrDefault();
        var context = environment.ForDryRun().CreateContext(dryProfile, runId, issues, mappings);
        context.Lineage = lineage;

        long creates = 0, errors = 0, skips = 0, bytes = 0;
        var preview = new List<DryRunPreviewCard>();
        var ordered = ModuleDependencyGraph.Order(dryProfile.Options.SelectedModules);

        // The batch sequence is not reset per module, so ShouldFailBatch sees a run-wide number:
        // if module A yields three batches, module B's first batch is 4.
        var sequence = 0;
        foreach (var module in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Destination keys only, as in the runner's dry run: the ledger's probe clears a stale ledger, which is a
            // write, and fails on a target no run has prepared yet.
            HashSet<string> alreadyMigrated = await LoadSkipKeysForModuleAsync(
                environment,
                module,
                includeLedgerKeys: false,
                cancellationToken).ConfigureAwait(false);

            // BatchSize 500 gives 200 and 50 gives 50. A BatchSize of zero or less makes the flush
            // test true after every add, so each document becomes its own batch; Math.Max keeps
            // the list capacity non-negative.
            var batchLimit = Math.Min(dryProfile.Options.BatchSize, 200);
            var batch = new List<object>(Math.Max(batchLimit, 0));
            await foreach (var doc in MigrationModuleFactory.ExtractAsObjectsAsync(module, context, cancellationToken).ConfigureAwait(false))
            {
                var previewKey = ExtractPreviewKey(doc);
                // Documents with no readable key are never skipped by the injector.
                if (previewKey is not null && faultInjector.ShouldSkipDocument(module, previewKey))
                {
                    skips++;
                    continue;
                }

                // These skips are counted here and never reach ProcessBatchAsync, so they add no
                // bytes.
                if (MigrationModuleFactory.IsExcludedByOrganisation(module, context, doc))
                {
                    skips++;
                    continue;
                }

                batch.Add(doc);
                if (batch.Count >= batchLimit)
                {
                    sequence++;
                    var (c, e, s, b, cards) = await ProcessBatchAsync(
                        module,
                        sequence,
                        context,
                        batch,
                        alreadyMigrated,
                        lineage,
                        previewLimit - preview.Count,
                        faultInjector,
                        cancellationToken).ConfigureAwait(false);
                    creates += c;
                    errors += e;
                    skips += s;
                    bytes += b;
                    preview.AddRange(cards);
                    // Clearing is safe because ProcessBatchAsync has already serialized the batch
                    // and checked its keys before returning.
                    batch.Clear();
                }
            }

            // A trailing partial batch is flushed per module, so one batch never mixes modules.
            if (batch.Count > 0)
            {
                sequence++;
                var (c, e, s, b, cards) = await ProcessBatchAsync(
                    module,
                    sequence,
                    context,
                    batch,
                    alreadyMigrated,
                    lineage,
                    previewLimit - preview.Count,
                    faultInjector,
                    cancellationToken).ConfigureAwait(false);
                creates += c;
                errors += e;
                skips += s;
                bytes += b;
                preview.AddRange(cards);
            }
        }

        var estimate = new MigrationDryRunEstimateDto
        {
            MigrationId = runId,
            ExpectedCreates = creates,
            ExpectedUpdates = 0,
            ExpectedSkips = skips,
            ExpectedConflicts = 0,
            ExpectedErrors = errors,
            EstimatedBytes = bytes,
            DependencyIssues = issues.Snapshot()
                .Where(i => i.Severity == IssueSeverity.Error)
                .Take(50)
                .Select(i => new MigrationIssueDto
                {
                    ErrorCode = i.Rule,
                    Category = MigrationErrorCategory.Unknown,
                    Reason = i.Message,
                    Module = i.Module,
                    LegacyIdentifier = i.SourceKey,
                    Field = i.Field,
                    Severity = MigrationIssueSeverityDto.Error,
                    SuggestedResolution = "Resolve the mapping or source data, then re-run dry run.",
                })
                .ToList(),
        };

        return (estimate, preview);
    }

    /// <summary>Builds an estimate from a persisted session batch history (worker / refresh path).</summary>
    public static MigrationDryRunEstimateDto FromSessionBatches(
        Guid migrationId,
        IEnumerable<(long Created, long Errors, long Skipped, long Bytes)> batches,
        IReadOnlyList<MigrationIssueDto>? dependencyIssues = null)
    {
        // An empty sequence gives all-zero totals; updates and conflicts are left at their
        // defaults.
        long creates = 0, errors = 0, skips = 0, bytes = 0;
        foreach (var b in batches)
        {
            creates += b.Created;
            errors += b.Errors;
            skips += b.Skipped;
            bytes += b.Bytes;
        }

        // A null dependencyIssues becomes an empty array, so callers always get a list.
        return new MigrationDryRunEstimateDto
        {
            MigrationId = migrationId,
            ExpectedCreates = creates,
            ExpectedSkips = skips,
            ExpectedErrors = errors,
            EstimatedBytes = bytes,
            DependencyIssues = dependencyIssues ?? Array.Empty<MigrationIssueDto>(),
        };
    }

    /// <summary>
    /// Only Options is rebuilt, field by field, with DryRun set to true and SelectedModules copied
    /// into a new collection; the other properties are assigned as they are.
    /// </summary>
    private static MigrationProfile CloneWithDryRun(MigrationProfile profile) => new()
    {
        Name = profile.Name,
        Source = profile.Source,
        Target = profile.Target,
        Api = profile.Api,
        ThirdPartyApi = profile.ThirdPartyApi,
        Mappings = profile.Mappings,
        Options = new MigrationOptions
        {
            BatchSize = profile.Options.BatchSize,
            PipelineDepth = profile.Options.PipelineDepth,
            SkipAlreadyMigrated = profile.Options.SkipAlreadyMigrated,
            ResumeFromLastPosition = profile.Options.ResumeFromLastPosition,
            DryRun = true,
            UseTableLock = profile.Options.UseTableLock,
            FallbackTimeZoneId = profile.Options.FallbackTimeZoneId,
            MissingItemCode = profile.Options.MissingItemCode,
            OrphanLineTax = profile.Options.OrphanLineTax,
            SelectedModules = [.. profile.Options.SelectedModules],
            MaxRetries = profile.Options.MaxRetries,
            RetryBaseDelay = profile.Options.RetryBaseDelay,
            LateArrivalLookbackDays = profile.Options.LateArrivalLookbackDays,
            CreateSourceIndexes = profile.Options.CreateSourceIndexes,
            UploadConcurrency = profile.Options.UploadConcurrency,
        },
    };

    /// <summary>
    /// Each batch is serialized once. Its byte count is the UTF-8 length of that JSON and is
    /// reported even when the batch is made to fail.
    /// </summary>
    private static async Task<(long Creates, long Errors, long Skips, long Bytes, List<DryRunPreviewCard> Preview)> ProcessBatchAsync(
        MigrationModule module,
        int sequence,
        MigrationRunContext context,
        List<object> documents,
        HashSet<string> alreadyMigrated,
        TransformLineageSampler lineage,
        int previewRemaining,
        IMigrationFaultInjector faultInjector,
        CancellationToken cancellationToken)
    {
        var json = MigrationModuleFactory.SerializeDocuments(documents);
        var bytes = Encoding.UTF8.GetByteCount(json);

        // An injected failure skips real processing and counts every document as an error: 40
        // documents give (0, 40, 0, bytes). The card for it has no lineage.
        if (faultInjector.ShouldFailBatch(module, sequence))
        {
            var failPreview = new List<DryRunPreviewCard>();
            if (previewRemaining > 0 && documents.Count > 0)
            {
                var sampleDoc = documents[0];
                failPreview.Add(new DryRunPreviewCard(
                    module.ToString(),
                    ExtractPreviewKey(sampleDoc) ?? "?",
                    "injected-fail",
                    $"Fault injector failed batch {sequence} ({documents.Count} docs)",
                    Array.Empty<TransformLineageEntry>()));
            }

            return (0, documents.Count, 0, bytes, failPreview);
        }

        var result = await MigrationModuleFactory.ProcessJsonBatchAsync(module, context, json, cancellationToken)
            .ConfigureAwait(false);

        var sampleResult = new List<DryRunPreviewCard>();
        // The card describes the batch through its first document. The key falls back to the
        // document's ToString, then "?". The status is "fail" only when nothing succeeded and
        // something failed.
        if (previewRemaining > 0 && documents.Count > 0)
        {
            var sampleDoc = documents[0];
            var key = ExtractPreviewKey(sampleDoc) ?? sampleDoc?.ToString() ?? "?";
            sampleResult.Add(new DryRunPreviewCard(
                module.ToString(),
                key,
                result.Failed > 0 && result.Succeeded == 0 ? "fail" : "create-or-skip",
                $"{result.Succeeded} ok, {result.Failed} failed, {result.Skipped} skipped in batch",
                lineage.Snapshot().Where(e => e.Module == module.ToString()).TakeLast(6).ToList()));
        }

        // The overlap is applied after the card is built, so the card shows the raw batch counts
        // while the totals are adjusted.
        var (succeeded, skipped) = ApplyLedgerOverlap(
            result.Succeeded,
            result.Skipped,
            documents,
            alreadyMigrated);

        // Failures pass through unchanged; only creates and skips are rebalanced.
        return (succeeded, result.Failed, skipped, bytes, sampleResult);
    }

    /// <summary>
    /// Returns the first non-blank value among the listed property names, checked in that order, so
    /// "SourceKey" wins over "Id". ReceiptNumber is the receipts' source key; a sent invoice's keys are
    /// on its header. It returns null for a null document or when none of the properties holds text.
    /// </summary>
    internal static string? ExtractPreviewKey(object? document)
    {
        if (document is null)
        {
            return null;
        }

        // A sent invoice is replaced by its header before the property lookup.
        if (document is LegacySentInvoice sent)
        {
            document = sent.Header;
        }

        foreach (var name in new[] { "SourceKey", "Uuid", "InternalId", "ReceiptNumber", "Id", "Code", "ItemCode" })
        {
            // The lookup reads public properties by name on the runtime type, and the value's
            // ToString becomes the key.
            var prop = document.GetType().GetProperty(name);
            if (prop?.GetValue(document) is { } value)
            {
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Moves every document whose key is in alreadyMigrated from creates to skips. For example,
    /// succeeded 10, skipped 2 and three matching documents give (7, 5). Duplicate keys in a batch
    /// count once each. The clamp turns succeeded 1 with three matches into (0, 5), so creates plus
    /// skips can exceed the processed total.
    /// </summary>
    internal static (long Creates, long Skips) ApplyLedgerOverlap(
        long succeeded,
        long skipped,
        IReadOnlyList<object> documents,
        HashSet<string> alreadyMigrated)
    {
        var ledgerSkips = 0;
        // With an empty set no keys are extracted and the counts come back unchanged.
        if (alreadyMigrated.Count > 0)
        {
            foreach (var doc in documents)
            {
                var key = ExtractPreviewKey(doc);
                if (key is not null && alreadyMigrated.Contains(key))
                {
                    ledgerSkips++;
                }
            }
        }

        return (Math.Max(0, succeeded - ledgerSkips), skipped + ledgerSkips);
    }

    private static async Task<HashSet<string>> LoadSkipKeysForModuleAsync(
        MigrationEnvironment environment,
        MigrationModule module,
        bool includeLedgerKeys,
        CancellationToken cancellationToken)
    {
        // Without a target connection string no keys are loaded, so no ledger overlap is applied.
        if (string.IsNullOrWhiteSpace(environment.TargetConnectionString))
        {
            return [];
        }

        var ledger = new MigrationLedger(environment.TargetConnectionString);
        // includeLedgerKeys is passed straight through; EstimateAsync always passes false.
        return await ledger.LoadSkipKeysForModuleAsync(module, includeLedgerKeys, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Computes pull/push impact before sync apply (dry-run style, no writes).</summary>
    public static async Task<SyncPreviewResult> EstimateSyncPreviewAsync(
        MigrationProfile profile,
        SyncScope scope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(scope);
        // Each call builds its own engine after both arguments are checked, and returns its
        // preview as it stands.
        var engine = new SynchronizationEngine();
        return await engine.PreviewAsync(profile, scope, cancellationToken).ConfigureAwait(false);
    }
}
