using System.Text.Json;

namespace CalbeLor.DesktopUpdate;

/// <summary>The update choices and reminders kept between runs.</summary>
public sealed class UpdatePreferences
{
  public bool NotifyWhenAvailable { get; set; } = true;

  public DateTimeOffset? LastCheckedUtc { get; set; }

  public string? LastAnnouncedVersion { get; set; }

  public DateTimeOffset? LastAnnouncedUtc { get; set; }
}

/// <summary>Keeps the preferences in a JSON file; a missing or unreadable file gives the defaults.</summary>
public sealed class UpdatePreferencesStore(string path)
{
  public UpdatePreferences Load()
  {
    try
    {
      return JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(path)) ?? new UpdatePreferences();
    }
    catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
    {
      return new UpdatePreferences();
    }
  }

  public void Save(UpdatePreferences preferences)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, JsonSerializer.Serialize(preferences));
  }
}
