namespace CalbeLor.LegacyMigrator.ViewModels.Intelligence;

/// <summary>Severity for executive insights and KPI status colours (presentation only).</summary>
public enum InsightSeverity
{
    /// <summary>
    /// Healthy is listed before Information, so ordinal order does not match rising severity
    /// throughout.
    /// </summary>
    Healthy,
    Information,
    Warning,
    Critical,
}

/// <summary>High-level reconciliation outcome for completed-run summaries.</summary>
public enum ReconciliationStatusKind
{
    /// <summary>
    /// Unknown is the default value of this enum.
    /// </summary>
    Unknown,
    FullyReconciled,
    PartiallyReconciled,
    RequiresAttention,
}
