namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>Recurring cadence for an unattended synchronization job.</summary>
public enum ScheduleFrequencyType { EveryMinutes, EveryHours, Daily, Weekly, CustomInterval }
