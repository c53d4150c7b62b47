/*
 * Four record write modes, including ValidateOnly alongside Skip, Update and Upsert.
 */
namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum UpsertMode
{
    Skip, Update, Upsert, ValidateOnly
}
