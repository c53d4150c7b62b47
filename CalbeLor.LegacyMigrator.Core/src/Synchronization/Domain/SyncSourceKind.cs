namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>Transport provenance for retrieved source records (read from SQL Server or an external API).</summary>
public enum SyncSourceKind { Mssql, ThirdPartyApi }
