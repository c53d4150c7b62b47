/*
 * Three preflight outcomes; Passed is zero and is therefore the enum's default value.
 */
namespace CalbeLor.LegacyMigrator.Core.Validation;

public enum PreflightStatus
{
    Passed = 0,
    Warning = 1,
    Blocked = 2
}
