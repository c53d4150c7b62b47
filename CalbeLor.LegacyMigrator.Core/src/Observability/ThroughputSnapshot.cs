/*
 * Holds one sample of the four stage rates, with the stage judged slowest, and turns that choice
 * into a readable sentence.
 */
namespace CalbeLor.LegacyMigrator.Core.Observability;

/// <summary>Stage rates at one moment and the stage holding the pipeline back.</summary>
public sealed record ThroughputSnapshot(
    double SourceReadBytesPerSecond,
    double TransformDocsPerSecond,
    double NetworkBytesPerSecond,
    double TargetWriteDocsPerSecond,
    MigrationBottleneck Bottleneck)
{
    /// <summary>
    /// Only the chosen stage's rate is shown, formatted N0 in the current culture, so 1234.6 B/s
    /// prints as "1,235 B/s" where commas group digits. Any other Bottleneck value falls to the
    /// no-bottleneck text.
    /// </summary>
    public string BottleneckLabel => Bottleneck switch
    {
        MigrationBottleneck.SourceRead => $"Source read is the slowest stage ({SourceReadBytesPerSecond:N0} B/s).",
        MigrationBottleneck.Transform => $"Transform is the slowest stage ({TransformDocsPerSecond:N0} docs/s).",
        MigrationBottleneck.Network => $"Network is the slowest stage ({NetworkBytesPerSecond:N0} B/s).",
        MigrationBottleneck.TargetWrite => $"Target write is the slowest stage ({TargetWriteDocsPerSecond:N0} docs/s).",
        _ => "No bottleneck detected.",
    };
}
