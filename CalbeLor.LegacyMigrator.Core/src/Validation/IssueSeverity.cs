/*
 * Validation issue severities with explicit values 0 to 2, Information being lowest.
 */
namespace CalbeLor.LegacyMigrator.Core.Validation;

public enum IssueSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2
}
