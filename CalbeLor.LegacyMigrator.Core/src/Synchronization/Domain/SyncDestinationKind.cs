namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>Where validated records are written.</summary>
public enum SyncDestinationKind { Database, RestApi }
