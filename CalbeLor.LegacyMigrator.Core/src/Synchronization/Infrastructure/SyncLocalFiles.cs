using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

/// <summary>
/// Local JSON lists of the synchronization layer (schedules, job history, checkpoints), in one folder that
/// both the app and the schedule service read.
/// </summary>
public static class SyncLocalFiles
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Beside the profiles (ProfileStore's root): the service reads the user's DPAPI-protected profiles, so
    /// it runs under that user and shares this folder with the app.
    /// </summary>
    public static string Root { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalbeLor", "LegacyMigrator", "sync");

    internal static async Task<List<T>> ReadAsync<T>(string name, CancellationToken cancellationToken)
    {
        string path = Path.Combine(Root, name);
        if (!File.Exists(path))
        {
            return [];
        }

        await using FileStream stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, Json, cancellationToken).ConfigureAwait(false) ?? [];
    }

    /// <summary>Read, change and write back under one gate; written through a temp file so a reader never sees half a list.</summary>
    internal static async Task UpdateAsync<T>(string name, Action<List<T>> change, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<T> items = await ReadAsync<T>(name, cancellationToken).ConfigureAwait(false);
            change(items);
            Directory.CreateDirectory(Root);
            string path = Path.Combine(Root, name);
            string temp = $"{path}.{Guid.NewGuid():N}.tmp";
            await using (FileStream stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, items, Json, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Replaces the first item matching <paramref name="same"/>, or appends.</summary>
    internal static void Upsert<T>(List<T> items, T item, Predicate<T> same)
    {
        int index = items.FindIndex(same);
        if (index < 0) items.Add(item);
        else items[index] = item;
    }
}
