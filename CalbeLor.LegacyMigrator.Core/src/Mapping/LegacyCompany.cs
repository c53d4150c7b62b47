using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.Mapping;

/// <summary>
/// Strongly typed contract for a company in the legacy catalog. Field names mirror
/// the JSON keys so <see cref="System.Text.Json"/> can bind them directly.
/// </summary>
public sealed record LegacyCompany(
    [property: JsonPropertyName("ComId")] int ComId,
    [property: JsonPropertyName("Name")] string Name,
    [property: JsonPropertyName("RegistrationNumber")] string? RegistrationNumber,
    [property: JsonPropertyName("ErpCode")] string? ErpCode,
    [property: JsonPropertyName("ActivityCode")] string? ActivityCode,
    [property: JsonPropertyName("CompanyType")] string? CompanyType);
