namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// What to do when the client DB holds no EInvoiceItemCode row matching a
/// normalized ItemCode. Configurable policy, not a schema change: "do not fail
/// silently" is the requirement, not "always throw".
/// </summary>
public enum MissingItemCodePolicy
{
    /// <summary>Quarantine the document (default).</summary>
    QuarantineDocument = 0,

    /// <summary>Insert "[AUTO]+normalized ItemCode" with blank EGSNum, record an audit Warning.</summary>
    CreatePlaceholder = 1
}
