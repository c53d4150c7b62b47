using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Engine;

namespace CalbeLor.LegacyMigrator.Core.Validation;

// SKELETON (issue 6)
public sealed class PreflightReport(IReadOnlyList<PreflightCheck> checks, Dictionary<MigrationModule, long> sourceCounts)
{
    public IReadOnlyList<PreflightCheck> Checks { get; } = checks;
    public IReadOnlyDictionary<MigrationModule, long> SourceCounts { get; } = sourceCounts;
    public bool CanProceed => throw new NotImplementedException();
    public int BlockedCount => throw new NotImplementedException();
    public int WarningCount => throw new NotImplementedException();
    public long TotalDocuments => throw new NotImplementedException();
}

public static class PreflightValidator
{
    public static Task<PreflightReport> RunAsync(MigrationProfile profile, MigrationEnvironment environment, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
