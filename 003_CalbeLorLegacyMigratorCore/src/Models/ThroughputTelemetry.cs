using CalbeLor.LegacyMigrator.Core.Observability;

namespace CalbeLor.LegacyMigrator.Core.Models;

// SKELETON (issue 6)
public sealed class ThroughputTelemetry
{
    public void RecordSourceRead(long bytes, TimeSpan elapsed) => throw new NotImplementedException();
    public void RecordTransform(long documents, TimeSpan elapsed) => throw new NotImplementedException();
    public void RecordNetwork(long bytes, TimeSpan elapsed) => throw new NotImplementedException();
    public void RecordTargetWrite(long documents, TimeSpan elapsed) => throw new NotImplementedException();
    public ThroughputSnapshot Snapshot() => throw new NotImplementedException();
}
