namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>Severity band for operational synchronization health signals.</summary>
public enum SyncHealthLevel { Healthy, Warning, Critical }
