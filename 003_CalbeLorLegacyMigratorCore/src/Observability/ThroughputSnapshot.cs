namespace CalbeLor.LegacyMigrator.Core.Observability;

// SKELETON (issue 6)
public sealed record ThroughputSnapshot(
    double SourceReadBytesPerSecond,
    double TransformDocsPerSecond,
    double NetworkBytesPerSecond,
    double TargetWriteDocsPerSecond,
    MigrationBottleneck Bottleneck)
{
    public string BottleneckLabel => throw new NotImplementedException();
}
