using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

// SKELETON (issue 7)
public sealed record ThirdPartyApiMigrationRecord(string SourceKey, System.Text.Json.JsonElement Payload);

public sealed record ThirdPartyApiSyncBatch(IReadOnlyList<ThirdPartyApiMigrationRecord> Records, bool HasMore, string? ContinuationToken);

public sealed class ThirdPartyApiSyncClient(HttpClient? httpClient) : IDisposable
{
    public Task<ThirdPartyApiSyncBatch> FetchPageAsync(
        MigrationProfile profile, MigrationModule module, SyncScope scope, int page, int pageSize,
        DateTimeOffset? checkpointDate, string? continuationToken, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}

// SKELETON (issue 7)
public static class ThirdPartyDocumentTranslator
{
    public static object Translate(MigrationModule module, ThirdPartyApiMigrationRecord record, ThirdPartyApiSourceSettings settings) =>
        throw new NotImplementedException();
}
