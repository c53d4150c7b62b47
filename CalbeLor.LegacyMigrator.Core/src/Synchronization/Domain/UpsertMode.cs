namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum UpsertMode
{
    /// <summary>
    /// ValidateOnly checks records without writing any of them.
    /// </summary>
    Skip, Update, Upsert, ValidateOnly
}
