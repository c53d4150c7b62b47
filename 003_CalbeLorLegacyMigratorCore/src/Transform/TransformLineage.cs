namespace CalbeLor.LegacyMigrator.Core.Transform;

// SKELETON (issue 6)
public sealed record TransformLineageEntry(string Module, string SourceKey, string Field, string? Before, string? After);

public sealed class TransformLineageSampler(int maxSamples)
{
    public IReadOnlyList<TransformLineageEntry> Snapshot() => throw new NotImplementedException();
}
