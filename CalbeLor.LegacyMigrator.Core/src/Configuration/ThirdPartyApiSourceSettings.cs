using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// The selected third-party API configuration and the defaults needed when a
/// provider document omits tenant/business/branch/POS context.
/// </summary>
public sealed class ThirdPartyApiSourceSettings
{
    /// <summary>
    /// Picks which third-party source kind the configuration below belongs to.
    /// </summary>
    public SyncSourceKind SourceKind { get; set; }

    public Guid ConfigurationId { get; set; }

    public string? ProviderCode { get; set; }

    public bool UseCloudProxy { get; set; } = true;

    /// <summary>
    /// Used only when a provider document carries no tenant, business, branch or POS context; all
    /// three start at 1.
    /// </summary>
    public int DefaultComId { get; set; } = 1;

    public int DefaultBrnId { get; set; } = 1;

    public int DefaultPosId { get; set; } = 1;
}
