namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>One field of one source document as read and as it would be written.</summary>
public sealed record TransformLineageEntry(string Module, string SourceKey, string Field, string? Before, string? After);

/// <summary>Thread-safe buffer of the most recent <c>maxSamples</c> lineage entries, oldest first.</summary>
public sealed class TransformLineageSampler(int maxSamples)
{
    private readonly Queue<TransformLineageEntry> _entries = new();

    public void Record(TransformLineageEntry entry)
    {
        lock (_entries)
        {
            _entries.Enqueue(entry);
            while (_entries.Count > Math.Max(maxSamples, 0))
                _entries.Dequeue();
        }
    }

    public IReadOnlyList<TransformLineageEntry> Snapshot()
    {
        lock (_entries)
            return [.. _entries];
    }
}
