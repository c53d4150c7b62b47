/*
 * Saves mapping documents as JSON under one root folder, and each save writes two files: a
 * timestamped copy that forms the version history and a plain "<name>.json" file that LoadAsync
 * reads back. ListVersionsAsync finds the timestamped copies for a name, and LoadVersionAsync
 * opens one of them by its file name. FromProfile and ApplyToProfile move organisation mappings
 * between a MigrationProfile and a document. Every method passes names through Sanitize, so saves,
 * loads and listings resolve the same name to the same file.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Transform;

namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>
/// Persists organisation and lookup mapping configuration as a versioned JSON
/// document under <c>%APPDATA%\CalbeLor\LegacyMigrator\mappings</c>.
/// </summary>
public sealed class MappingDocumentStore
{
    /// <summary>
    /// Caps only how many names ListVersionsAsync returns; older stamped files stay on disk.
    /// </summary>
    private const int MappingHistoryLimit = 40;

    /// <summary>
    /// Every read and write uses these settings, so saved documents load back the same way, with
    /// enums stored as names and null properties omitted.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _root;

    public MappingDocumentStore(string? rootDirectory = null)
    {
        _root = rootDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CalbeLor", "LegacyMigrator", "mappings");
    }

    public string RootDirectory => _root;

    public async Task SaveAsync(MappingDocument document, string name = "current", CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        Directory.CreateDirectory(_root);

        // The stamp is UTC to the millisecond, so two saves of one name within the same
        // millisecond overwrite the same history file.
        var path = Path.Combine(_root, $"{Sanitize(name)}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.json");
        var current = Path.Combine(_root, Sanitize(name) + ".json");
        var json = JsonSerializer.Serialize(document, JsonOptions);

        // The stamped copy is written first, so if the second write fails, the history holds the
        // new version while the current file still holds the previous one.
        await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(current, json, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MappingDocument?> LoadAsync(string name = "current", CancellationToken cancellationToken = default)
    {
        var current = Path.Combine(_root, Sanitize(name) + ".json");
        if (!File.Exists(current))
            return null;

        await using var stream = File.OpenRead(current);
        return await JsonSerializer.DeserializeAsync<MappingDocument>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public MappingDocument FromProfile(MigrationProfile profile, StatusMappingRules? statusRules = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return new MappingDocument
        {
            DisplayName = profile.Name,
            Organisations = profile.Mappings,
            StatusRules = statusRules ?? StatusMappingRules.LoadOrDefault(),
            Author = Environment.UserName,
        };
    }

    public void ApplyToProfile(MappingDocument document, MigrationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);
        // A document without organisations replaces the profile's mappings with an empty set
        // instead of keeping the old ones.
        profile.Mappings = document.Organisations ?? new OrgMappingSet();
    }

    /// <summary>
    /// Lists every timestamped mapping version matching <paramref name="name"/>,
    /// newest first, up to a bounded history length.
    /// </summary>
    public Task<IReadOnlyList<string>> ListVersionsAsync(string name = "current", CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!Directory.Exists(_root))
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

        // The underscore keeps other names out of the file pattern: for "a", "a_*.json" never
        // matches "ab_….json".
        var prefix = Sanitize(name) + "_";
        var versions = Directory.EnumerateFiles(_root, prefix + "*.json")
            .Select(Path.GetFileName)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Cast<string>()
            // Only a stamp may follow the prefix, so "a_b_..." versions of a document named "a_b" are not listed for "a".
            .Where(f => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f)[prefix.Length..], "yyyyMMdd_HHmmss_fff",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
            .Take(MappingHistoryLimit);

        return Task.FromResult<IReadOnlyList<string>>(versions.ToList());
    }

    public async Task<MappingDocument?> LoadVersionAsync(string stampedFileName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stampedFileName);

        // Only the file-name part is kept, so the lookup is limited to files directly under the
        // root.
        var safeName = Path.GetFileName(stampedFileName);
        var path = Path.Combine(_root, safeName);
        if (!File.Exists(path))
            return null;

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<MappingDocument>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');

        // Each invalid character becomes an underscore, and a blank result falls back to
        // "current". For example, "a/b" becomes "a_b" wherever '/' is invalid.
        return string.IsNullOrWhiteSpace(name) ? "current" : name.Trim();
    }
}
