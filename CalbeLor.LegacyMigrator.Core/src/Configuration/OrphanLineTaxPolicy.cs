namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Resolution for Sent taxes whose TaxDocumentLineAutoIncID matches no
/// DocumentLines row. Default Quarantine: every tax row
/// is auditable; AttachWhenSingleLine is the opt-in relaxation only for headers
/// that always carry exactly one line whose join key was lost.
/// </summary>
public enum OrphanLineTaxPolicy
{
    /// <summary>
    /// Zero is the default, so an unset policy quarantines rather than attaching taxes.
    /// </summary>
    Quarantine = 0,
    /// <summary>
    /// Only applies when the header has exactly one line; otherwise the tax still goes to
    /// quarantine.
    /// </summary>
    AttachWhenSingleLine = 1
}
