/*
 * Contract for storing synchronization schedules by Guid id, with list, get, save and delete
 * calls, and for selecting the schedules due at a given moment.
 */
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

/// <summary>Stores synchronization schedules and finds those that are due.</summary>
public interface IScheduleManager
{
    Task<IReadOnlyList<SynchronizationSchedule>> ListAsync(CancellationToken cancellationToken = default);
    Task<SynchronizationSchedule?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(SynchronizationSchedule schedule, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The parameter name asks for the current time in UTC; which schedules count as due is left to
    /// implementations.
    /// </summary>
    Task<IReadOnlyList<SynchronizationSchedule>> GetDueSchedulesAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken = default);
}
