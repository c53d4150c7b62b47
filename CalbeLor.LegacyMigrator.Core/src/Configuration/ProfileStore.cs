/*
 * Saves and loads migration profiles as indented JSON files under a root directory, by default a
 * CalbeLor\LegacyMigrator folder in the user's roaming application data. On save, secrets are
 * protected into their Protected* fields first, then the JSON is written to a temp file that is
 * moved over the profile. On load, the same secrets are restored after deserializing. PathFor maps
 * a profile name to its file, and the logs, reports and mappings directories share the same root.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalbeLor.LegacyMigrator.Core.Security;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>Persists migration profiles (source + target + options) as JSON under the user profile.</summary>
public sealed class ProfileStore
{
    /// <summary>
    /// Enums are written as their names, and null properties such as an absent DirectTenantDatabase
    /// are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _root;

    public ProfileStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalbeLor",
            "LegacyMigrator"))
    {
    }

    public ProfileStore(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        _root = rootDirectory;
    }

    public string ProfilesDirectory => Path.Combine(_root, "profiles");

    public string LogsDirectory => Path.Combine(_root, "logs");

    public string ReportsDirectory => Path.Combine(_root, "reports");

    public string MappingsDirectory => Path.Combine(_root, "mappings");

    public IReadOnlyList<string> ListProfileNames()
    {
        if (!Directory.Exists(ProfilesDirectory))
        {
            // A missing profiles directory simply means no saved profiles. It is not created here;
            // EnsureDirectories does that during a save.
            return Array.Empty<string>();
        }

        List<string> names = new();

        // Names are file names without ".json", sorted case-insensitively. For example,
        // "beta.json" and "Alpha.json" give Alpha, then beta.
        names.AddRange(
            Directory.EnumerateFiles(ProfilesDirectory, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .Order(StringComparer.OrdinalIgnoreCase));
        return names;
    }

    public async Task<MigrationProfile?> LoadAsync(string name, CancellationToken cancellationToken = default)
    {
        string path = PathFor(name);
        // A missing file gives null instead of an exception, as does a file whose JSON is the
        // literal null.
        if (!File.Exists(path))
        {
            return null;
        }

        await using FileStream stream = File.OpenRead(path);
        MigrationProfile? profile = await JsonSerializer.DeserializeAsync<MigrationProfile>(stream, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        if (profile is null)
        {
            return null;
        }

        // The plain Password is JsonIgnore, so only the protected form is in the file and must be
        // turned back into Password here.
        profile.Source.UnprotectPassword();
        profile.Target.Registry.UnprotectPassword();
        profile.Target.DirectTenantDatabase?.UnprotectPassword();

        // When no protected key is stored, ApiKey keeps whatever value deserialization gave it.
        if (!string.IsNullOrEmpty(profile.Api.ProtectedApiKey))
        {
            profile.Api.ApiKey = SecretProtector.Unprotect(profile.Api.ProtectedApiKey, SecretProtectionScope.CurrentUser);
        }

        return profile;
    }

    public async Task SaveAsync(MigrationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        EnsureDirectories();

        // The profile passed in is changed in place, so the caller's object also ends up with
        // freshly set Protected* fields.
        profile.Source.ProtectPassword();
        profile.Target.Registry.ProtectPassword();
        profile.Target.DirectTenantDatabase?.ProtectPassword();

        // Like the passwords: a cleared key clears the stored one, and nothing is protected where DPAPI is missing.
        profile.Api.ProtectedApiKey = string.IsNullOrEmpty(profile.Api.ApiKey) || !SecretProtector.IsSupported
            ? string.Empty
            : SecretProtector.Protect(profile.Api.ApiKey, SecretProtectionScope.CurrentUser);

        // Serializing to a ".tmp" file and moving it over the profile afterwards means a failed or
        // cancelled write leaves the earlier profile file untouched.
        string path = PathFor(profile.Name);
        string temp = path + ".tmp";
        // The stream must be disposed before File.Move, so it sits in its own using block.
        await using (FileStream stream = File.Create(temp))
        {
            await JsonSerializer.SerializeAsync(stream, profile, SerializerOptions, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temp, path, overwrite: true);
    }

    public void Delete(string name)
    {
        string path = PathFor(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// MappingsDirectory is not created here.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(ProfilesDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ReportsDirectory);
    }

    private string PathFor(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Invalid characters are removed rather than replaced, so "a/b" becomes "ab". Two
        // different names can therefore share one file.
        string safe = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(ProfilesDirectory, safe + ".json");
    }
}
