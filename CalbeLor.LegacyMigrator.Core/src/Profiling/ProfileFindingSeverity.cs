/*
 * Profiling finding severities with explicit values 0 to 3, Information being the zero default.
 */
namespace CalbeLor.LegacyMigrator.Core.Profiling;

public enum ProfileFindingSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2,
    Critical = 3
}
