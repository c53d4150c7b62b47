using System.Runtime.CompilerServices;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;
using CalbeLor.LegacyMigrator.Core.ThirdPartyApi;
using Serilog;

namespace CalbeLor.LegacyMigrator.Core.Adapters;

/// <summary>
/// Module document source that reads rows from a third-party REST API and translates them into the
/// module's legacy record shape. Composes the transport
/// (<see cref="ThirdPartyApiSyncClient"/>) with the per-module schema translation
/// (<see cref="ThirdPartyDocumentTranslator"/>).
/// </summary>
/// <remarks>
/// <para>
/// <see cref="CountAsync"/> fetches the same pages as <see cref="ExtractAsync"/> but counts rather
/// than translates them.
/// </para>
/// <para>
/// A count keeps the records it fetched, up to <see cref="MaxCachedRecords"/>, so that an extraction
/// for the same window can reuse them instead of paging the source again. Beyond that limit nothing is
/// cached and the extraction pages the source a second time.
/// </para>
/// </remarks>
public sealed class ThirdPartyApiDocumentSource : IModuleDocumentSource, IDisposable
{
    /// <summary>Hard stop on paging. A vendor that ignores the cap could otherwise page forever.</summary>
    private const int MaxPages = 10000;

    /// <summary>Beyond this many records the count keeps no cache and <see cref="ExtractAsync"/> pages the source again.</summary>
    private const int MaxCachedRecords = 100000;

    private readonly ThirdPartyApiSyncClient _client;
    private bool _disposed;
    private string? _cacheKey;
    private List<ThirdPartyApiMigrationRecord>? _cachedRecords;

    /// <summary>Creates a document source backed by a real HTTP client.</summary>
    public ThirdPartyApiDocumentSource()
        : this(new ThirdPartyApiSyncClient(null))
    {
    }

    internal ThirdPartyApiDocumentSource(ThirdPartyApiSyncClient client)
    {
        // The source takes ownership of the client and disposes it in Dispose.
        _client = client;
    }

    /// <inheritdoc />
    public async Task<long> CountAsync(MigrationModule module, MigrationRunContext context, CancellationToken cancellationToken)
    {
        string key = CacheKeyOf(module, context);
        // The cache outlives the extraction, so a later count or extraction with the same key
        // reuses it without fetching.
        if (_cachedRecords is not null && _cacheKey == key)
        {
            return _cachedRecords.Count;
        }

        // The records are kept while counting so the paired ExtractAsync can reuse them. Once the
        // window grows past the cap the buffer is dropped and only the count goes on.
        long total = 0;
        bool oversized = false;
        var records = new List<ThirdPartyApiMigrationRecord>();
        await foreach (ThirdPartyApiMigrationRecord record in FetchRecordsAsync(module, context, cancellationToken).ConfigureAwait(false))
        {
            total++;
            if (oversized)
            {
                continue;
            }

            // This branch runs on the record after the 100000th: the list is dropped and that
            // record is never added, so the cache is either complete or absent.
            if (records.Count >= MaxCachedRecords)
            {
                records.Clear();
                oversized = true;
            }
            else
            {
                records.Add(record);
            }
        }

        // An empty window is never cached, so ExtractAsync pages the source itself.
        if (!oversized && total > 0)
        {
            _cacheKey = key;
            _cachedRecords = records;
        }
        else
        {
            // An oversized or empty count also drops a cache kept for any earlier window.
            _cacheKey = null;
            _cachedRecords = null;
        }

        return total;
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<object> ExtractAsync(
        MigrationModule module,
        MigrationRunContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ThirdPartyApiSourceSettings settings = context.Profile.ThirdPartyApi;

        // Reuse what CountAsync just fetched for this exact window rather than paging the source a
        // second time for records the engine has already been told exist.
        if (_cachedRecords is not null && _cacheKey == CacheKeyOf(module, context))
        {
            foreach (ThirdPartyApiMigrationRecord record in _cachedRecords)
            {
                // The cached path does no I/O, so cancellation is checked here for each record.
                cancellationToken.ThrowIfCancellationRequested();
                yield return ThirdPartyDocumentTranslator.Translate(module, record, settings);
            }

            yield break;
        }

        await foreach (ThirdPartyApiMigrationRecord record in FetchRecordsAsync(module, context, cancellationToken).ConfigureAwait(false))
        {
            yield return ThirdPartyDocumentTranslator.Translate(module, record, settings);
        }
    }

    /// <summary>Identifies the window a fetched page set belongs to, so a completed count can be reused by the next extraction.</summary>
    private static string CacheKeyOf(MigrationModule module, MigrationRunContext context)
    {
        SyncScope? scope = context.SyncScope;
        // The "O" format keeps full date precision, so windows that differ by a fraction of a
        // second get different keys. A null scope leaves those segments empty.
        return $"{module}|{scope?.DateStrategy}|{scope?.DateFrom:O}|{scope?.DateTo:O}|{context.CheckpointDate:O}";
    }

    private async IAsyncEnumerable<ThirdPartyApiMigrationRecord> FetchRecordsAsync(
        MigrationModule module,
        MigrationRunContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // CacheKeyOf accepts a null scope, but fetching does not, so a count with no scope throws
        // here.
        SyncScope scope = context.SyncScope ?? throw new InvalidOperationException(
            "A synchronization scope is required to fetch from a third-party API source.");
        MigrationProfile profile = context.Profile;

        // Example: a BatchSize of 0 becomes 1 and one of 2000 becomes 500.
        int pageSize = Math.Clamp(scope.BatchSize, 1, 500);
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int pageNumber = 1;
        string? continuationToken = null;

        while (pageNumber <= MaxPages)
        {
            cancellationToken.ThrowIfCancellationRequested();

            ThirdPartyApiSyncBatch batch = await _client.FetchPageAsync(
                profile,
                module,
                scope,
                pageNumber,
                pageSize,
                context.CheckpointDate,
                continuationToken,
                cancellationToken).ConfigureAwait(false);

            int yieldedFromPage = 0;
            foreach (ThirdPartyApiMigrationRecord record in batch.Records)
            {
                // Records with a blank SourceKey get a key built from the page number and
                // position, so they are never treated as duplicates of each other or of a record
                // on another page. Keys compare case-insensitively, so "A1" and "a1" count as one
                // record.
                string key = string.IsNullOrWhiteSpace(record.SourceKey)
                    ? $"{module}|page{pageNumber}|{yieldedFromPage}"
                    : record.SourceKey;

                if (!seenKeys.Add(key))
                {
                    // A vendor that ignores paging repeats itself; counting a record twice would
                    // inflate the check and then duplicate it on load.
                    continue;
                }

                yieldedFromPage++;
                yield return record;
            }

            // An empty page ends paging even when the source still reports HasMore.
            if (!batch.HasMore || batch.Records.Count == 0)
            {
                yield break;
            }

            if (yieldedFromPage == 0)
            {
                // Every record on this page was already counted, yet the source still claims
                // there is more. Continuing would loop on the same rows until the cap.
                Log.Debug(
                    "Third-party page {Page} for {Module} repeated already-seen records; treating the result as complete.",
                    pageNumber,
                    module);
                yield break;
            }

            continuationToken = batch.ContinuationToken;
            pageNumber++;
        }

        // Records yielded before the cap stay yielded; only further pages are lost.
        Log.Warning(
            "Third-party extraction for {Module} stopped after {MaxPages} pages; the vendor may be ignoring paging.",
            module,
            MaxPages);
    }

    public void Dispose()
    {
        // Repeated calls dispose the client only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _client.Dispose();
    }
}
