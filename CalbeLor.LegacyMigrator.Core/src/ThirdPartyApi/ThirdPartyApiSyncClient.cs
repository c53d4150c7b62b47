/*
 * Fetches third-party documents one page at a time through the migration gateway's proxy and
 * returns each page as a batch of keyed JSON records. One call builds the query from the page, the
 * scope's date window and the continuation token, then sends it through MigrationGateway, checks
 * the status and reads the body. HasMore and ContinuationToken from one batch are what the caller
 * passes back for the next page.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using CalbeLor.LegacyMigrator.Core.Adapters;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.ThirdPartyApi;

/// <summary>One vendor document as the proxy returns it: the vendor's key and the raw document.</summary>
public sealed record ThirdPartyApiMigrationRecord(string SourceKey, JsonElement Payload);

/// <summary>
/// HasMore tells the caller whether to ask for another page; ContinuationToken is sent back
/// unchanged on the next call.
/// </summary>
public sealed record ThirdPartyApiSyncBatch(IReadOnlyList<ThirdPartyApiMigrationRecord> Records, bool HasMore, string? ContinuationToken);

/// <summary>
/// Pages a third-party vendor's documents through the Secure Migration API gateway's cloud proxy:
/// <c>GET …/api/v1/migration/third-party/{ConfigurationId}/{module}</c>, with the page, the scope's date
/// window and the vendor's continuation token as query values.
/// </summary>
public sealed class ThirdPartyApiSyncClient(HttpClient? httpClient) : IDisposable
{
    /// <summary>
    /// The client disposes _http in Dispose, including one handed in by the caller.
    /// </summary>
    private readonly HttpClient _http = httpClient ?? new HttpClient();

    public async Task<ThirdPartyApiSyncBatch> FetchPageAsync(
        MigrationProfile profile, MigrationModule module, SyncScope scope, int page, int pageSize,
        DateTimeOffset? checkpointDate, string? continuationToken, CancellationToken cancellationToken = default)
    {
        var settings = profile.ThirdPartyApi;
        // Checked before any request is built, so nothing is sent while the proxy is off.
        if (!settings.UseCloudProxy)
            throw new NotSupportedException("Third-party sources are reached only through the Secure Migration API's cloud proxy; turn UseCloudProxy on.");

        // Either bound may be null and is then left out of the query. Dates use the round-trip "O"
        // format, which keeps the offset.
        var (from, to) = scope.ResolveDateWindow(checkpointDate);
        // For example, page 2, size 100, a provider code and no dates or token give
        // "page=2&pageSize=100&provider=…".
        var query = $"page={page}&pageSize={pageSize}"
                    + Query("provider", settings.ProviderCode)
                    + Query("from", from?.ToString("O", CultureInfo.InvariantCulture))
                    + Query("to", to?.ToString("O", CultureInfo.InvariantCulture))
                    + Query("continuationToken", continuationToken);
        using var response = await _http.SendAsync(
            MigrationGateway.Request(profile, HttpMethod.Get, $"third-party/{settings.ConfigurationId:D}/{module}?{query}"),
            cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which is how TestConnectionAsync
        // reports failure.
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty batch with HasMore false, so paging stops instead of
        // failing.
        return await response.Content.ReadFromJsonAsync<ThirdPartyApiSyncBatch>(MigrationGateway.Json, cancellationToken).ConfigureAwait(false)
               ?? new ThirdPartyApiSyncBatch([], false, null);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Null or empty values add nothing. Other values are URI-escaped and prefixed with '&amp;',
    /// since page and pageSize always come first.
    /// </summary>
    private static string Query(string name, string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : $"&{name}={Uri.EscapeDataString(value)}";
}
