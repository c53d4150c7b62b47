/*
 * Per-user theme settings are read from and written to an indented JSON file in the roaming
 * application-data folder, with enums stored by name. Load turns an older boolean light flag into
 * ThemePreference and saves once; Save clears that flag first, so written files carry only the
 * newer field.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Theme;

public sealed class UserUiSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public ThemePreference ThemePreference { get; set; } = ThemePreference.System;

    public bool? UseLightTheme { get; set; }

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CalbeLor",
        "LegacyMigrator",
        "ui-settings.json");

    public static UserUiSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new UserUiSettings();
            }

            var json = File.ReadAllText(SettingsPath);
            // JSON null yields defaults here; malformed JSON throws into the catch below.
            var settings = JsonSerializer.Deserialize<UserUiSettings>(json, JsonOptions) ?? new UserUiSettings();
            settings.MigrateLegacy();
            return settings;
        }
        catch
        {
            return new UserUiSettings();
        }
    }

    public void Save()
    {
        UseLightTheme = null;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var json = JsonSerializer.Serialize(this, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    private void MigrateLegacy()
    {
        // True maps to Light and false to Dark; a null flag leaves the loaded preference
        // untouched.
        if (UseLightTheme is not { } legacyLight)
        {
            return;
        }

        ThemePreference = legacyLight ? ThemePreference.Light : ThemePreference.Dark;
        UseLightTheme = null;
        // Writing at once makes the conversion happen only once per file. A failed write keeps the
        // converted preference for this session, and the next Load converts the file again.
        try
        {
            Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
