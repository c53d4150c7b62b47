using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// A saved migration setup: the source connection, the target, the
/// legacy-to-target organisation mappings, the options and the API settings.
/// </summary>
public sealed class MigrationProfile
{
    public string Name { get; set; } = "Default";

    public SqlConnectionSettings Source { get; set; } = new();

    public TargetSettings Target { get; set; } = new();

    public OrgMappingSet Mappings { get; set; } = new();

    public MigrationOptions Options { get; set; } = new();

    public ApiMigrationSettings Api { get; set; } = new();

    public ThirdPartyApiSourceSettings ThirdPartyApi { get; set; } = new();
}

/// <summary>
/// How a migration reaches the target tenant over the public API instead of a
/// direct database connection. Used when the target is the hosted SaaS rather
/// than a self-hosted, network-reachable database.
/// </summary>
public sealed class ApiMigrationSettings
{
    /// <summary>
    /// When <see langword="true"/>, the migrator posts documents to the public
    /// API (over APIM) instead of writing to a SQL connection string.
    /// </summary>
    public bool UseSecureApi { get; set; }

    /// <summary>
    /// Which public API surface to use when resolving a default base URL.
    /// </summary>
    public MigrationClientEnvironment TargetEnvironment { get; set; }

    /// <summary>
    /// Optional explicit URL, used only when a tenant's actual gateway is not
    /// the environment default. Production's gateway is <c>live.calbelor.com</c>;
    /// set this only if your tenant's is different.
    /// </summary>
    public string? ApiBaseUrlOverride { get; set; }

    /// <summary>
    /// The effective gateway URL: <see cref="ApiBaseUrlOverride"/> when
    /// present, otherwise derived from <see cref="TargetEnvironment"/>.
    /// </summary>
    public string ResolvedApiBaseUrl =>
        NormalizeApiBaseUrl(
            string.IsNullOrWhiteSpace(ApiBaseUrlOverride)
                ? MigrationEnvironmentProfile.For(TargetEnvironment).ApiBaseUrl
                : ApiBaseUrlOverride);

    /// <summary>
    /// Tolerates a base URL given with a trailing slash or with any prefix of
    /// the gateway route the user might naturally also paste in
    /// (<c>/api</c>, <c>/api/v1/migration</c>, or a trailing slash of either),
    /// since the client appends the full route itself and a doubled path
    /// would be silently wrong rather than an obvious error.
    /// </summary>
    public static string NormalizeApiBaseUrl(string? value)
    {
        // Null, empty or whitespace input yields an empty string rather than a URL, leaving the
        // caller to treat it as unset.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim().TrimEnd('/');
        const string migrationSuffix = "/api/v1/migration";
        const string apiSuffix = "/api";

        // Repeats so a route pasted twice is removed entirely; "/api" is then stripped at most
        // once, after the full route.
        while (trimmed.EndsWith(migrationSuffix, StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^migrationSuffix.Length].TrimEnd('/');
        }

        // Matches only the exact ending, so a host path like "/myapi" would also lose its last
        // four characters.
        if (trimmed.EndsWith(apiSuffix, StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^apiSuffix.Length].TrimEnd('/');
        }

        return trimmed;
    }

    /// <summary>
    /// The API key in its protected, at-rest form, carried inside the profile
    /// file. <see cref="string.Empty"/> when none is stored.
    /// </summary>
    public string ProtectedApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Transient: the decrypted value, <b>never</b> serialized
    /// (<see cref="JsonIgnoreAttribute"/>).
    /// </summary>
    [JsonIgnore]
    public string ApiKey { get; set; } = string.Empty;
}
