using CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Aggregates synchronization health signals for admin UI and SyncHealthScreen navigation.</summary>
public interface ISyncHealthService
{
    /// <summary>
    /// Health is evaluated per tenant; other tenants' jobs do not affect the report.
    /// </summary>
    Task<SyncHealthReport> EvaluateAsync(string tenantId, CancellationToken cancellationToken = default);
}
