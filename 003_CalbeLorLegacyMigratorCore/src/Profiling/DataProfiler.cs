using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Profiling;

// SKELETON (issue 6)
public sealed record DataProfileFinding(string Code, string Message, ProfileFindingSeverity Severity, int? AffectedCount = null);

public sealed record DataProfileReport(IReadOnlyList<DataProfileFinding> Findings, double DataQualityPercent)
{
    public int CriticalCount => Findings.Count(f => f.Severity == ProfileFindingSeverity.Critical);
}

public static class DataProfiler
{
    public static Task<DataProfileReport> ProfileAsync(
        MigrationProfile profile, string sourceConnectionString, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
