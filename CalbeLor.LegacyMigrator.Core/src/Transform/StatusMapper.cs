using System.Text.Json;

namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>The legacy columns that decide a document's status.</summary>
public sealed record LegacyStatusInput(
    string? StatusId, string? Status, string? Uuid, string? LongId, string? CancelRequestDate, string? SubmissionId);

/// <summary>
/// How legacy statuses become target statuses. Stored with the mapping document; an operator can override the
/// defaults with a <c>status-rules.json</c> file beside the program.
/// </summary>
public sealed class StatusMappingRules
{
    public const string FileName = "status-rules.json";

    /// <summary>Legacy <c>statusId</c> values to target statuses.</summary>
    public Dictionary<string, string> ByStatusId { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Legacy status text (or the receipt's <c>IsValid</c> flag) to target statuses.</summary>
    public Dictionary<string, string> ByStatusText { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Valid"] = "Valid",
        ["Invalid"] = "Invalid",
        ["Rejected"] = "Rejected",
        ["Cancelled"] = "Cancelled",
        ["Submitted"] = "Submitted",
        ["1"] = "Valid",
        ["True"] = "Valid",
        ["0"] = "Invalid",
        ["False"] = "Invalid",
    };

    /// <summary>Used when a cancellation was requested and no rule above matched.</summary>
    public string CancelRequestedStatus { get; set; } = "Cancelled";

    /// <summary>Used when the document reached the tax authority (uuid, long id or submission id) and no rule matched.</summary>
    public string SubmittedStatus { get; set; } = "Submitted";

    public static StatusMappingRules LoadOrDefault() => LoadOrDefault(Path.Combine(AppContext.BaseDirectory, FileName));

    public static StatusMappingRules LoadOrDefault(string path)
    {
        if (!File.Exists(path)) return new StatusMappingRules();
        StatusMappingRules rules = JsonSerializer.Deserialize<StatusMappingRules>(File.ReadAllText(path))
            ?? throw new InvalidDataException($"{path} holds no status rules.");
        // The dictionaries arrive case-sensitive from JSON; lookups ignore case like the defaults.
        rules.ByStatusId = new(rules.ByStatusId, StringComparer.OrdinalIgnoreCase);
        rules.ByStatusText = new(rules.ByStatusText, StringComparer.OrdinalIgnoreCase);
        return rules;
    }
}

/// <summary>Applies <see cref="StatusMappingRules"/>; null means the document was never submitted.</summary>
public sealed class StatusMapper(StatusMappingRules rules)
{
    public string? Map(LegacyStatusInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (Lookup(rules.ByStatusId, input.StatusId) is string byId) return byId;
        if (Lookup(rules.ByStatusText, input.Status) is string byText) return byText;
        if (!string.IsNullOrWhiteSpace(input.CancelRequestDate)) return rules.CancelRequestedStatus;
        return string.IsNullOrWhiteSpace(input.Uuid) && string.IsNullOrWhiteSpace(input.LongId) && string.IsNullOrWhiteSpace(input.SubmissionId)
            ? null
            : rules.SubmittedStatus;
    }

    private static string? Lookup(Dictionary<string, string> map, string? key) =>
        !string.IsNullOrWhiteSpace(key) && map.TryGetValue(key.Trim(), out string? value) ? value : null;
}
