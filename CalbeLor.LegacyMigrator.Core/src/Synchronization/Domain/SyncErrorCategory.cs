namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum SyncErrorCategory
{
    /// <summary>
    /// Categories group failures for reporting and decide which ones are worth retrying.
    /// </summary>
    Validation, Duplicate, Database, Api, Network, Authentication, Authorization, Transformation, BusinessRule, System
}
