/*
 * Ten categories for classifying a synchronization failure by its cause.
 */
namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public enum SyncErrorCategory
{
    Validation, Duplicate, Database, Api, Network, Authentication, Authorization, Transformation, BusinessRule, System
}
