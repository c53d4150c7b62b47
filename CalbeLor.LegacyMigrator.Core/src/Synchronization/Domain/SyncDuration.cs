/*
 * Preset look-back windows from one hour to thirty days, plus Custom.
 */
namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum SyncDuration
{
    Last1Hour, Last6Hours, Last12Hours, Last24Hours, Last7Days, Last30Days, Custom
}
