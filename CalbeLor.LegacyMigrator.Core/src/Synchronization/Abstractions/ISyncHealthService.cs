using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Aggregates synchronization health signals for the Command Center.</summary>
public interface ISyncHealthService
{
    /// <summary>
    /// Health is evaluated per tenant; other tenants' jobs do not affect the report.
    /// </summary>
    Task<SyncHealthReport> EvaluateAsync(string tenantId, CancellationToken cancellationToken = default);
}
