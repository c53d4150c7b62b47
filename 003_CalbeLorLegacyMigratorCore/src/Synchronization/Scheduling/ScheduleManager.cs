using CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Scheduling;

// SKELETON (issue 8)
public sealed class ScheduleManager : IScheduleManager
{
    public Task<IReadOnlyList<SynchronizationSchedule>> ListAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<SynchronizationSchedule?> GetAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SaveAsync(SynchronizationSchedule schedule, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<SynchronizationSchedule>> GetDueSchedulesAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
