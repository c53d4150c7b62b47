using CalbeLor.LegacyMigrator.Core.Observability;

namespace CalbeLor.LegacyMigrator.Core.Models;

/// <summary>
/// Thread-safe totals of work done per pipeline stage. A stage's rate is its total amount over its
/// total recorded time; the bottleneck is the stage with the lowest rate in documents per second.
/// </summary>
public sealed class ThroughputTelemetry
{
    /// <summary>Byte rates are compared with document rates at this nominal size of one document.</summary>
    private const double BytesPerDocument = 1024;

    private readonly object _gate = new();
    private readonly (long Amount, TimeSpan Elapsed)[] _stages = new (long, TimeSpan)[5];

    public void RecordSourceRead(long bytes, TimeSpan elapsed) => Record(MigrationBottleneck.SourceRead, bytes, elapsed);
    public void RecordTransform(long documents, TimeSpan elapsed) => Record(MigrationBottleneck.Transform, documents, elapsed);
    public void RecordNetwork(long bytes, TimeSpan elapsed) => Record(MigrationBottleneck.Network, bytes, elapsed);
    public void RecordTargetWrite(long documents, TimeSpan elapsed) => Record(MigrationBottleneck.TargetWrite, documents, elapsed);

    public ThroughputSnapshot Snapshot()
    {
        lock (_gate)
        {
            double Rate(MigrationBottleneck stage) =>
                _stages[(int)stage].Elapsed > TimeSpan.Zero ? _stages[(int)stage].Amount / _stages[(int)stage].Elapsed.TotalSeconds : 0;

            // Only measured stages compete; with fewer than two, or a tie for the lowest rate, no
            // single stage can be blamed.
            var ranked = new[]
                {
                    (Stage: MigrationBottleneck.SourceRead, Docs: Rate(MigrationBottleneck.SourceRead) / BytesPerDocument),
                    (Stage: MigrationBottleneck.Transform, Docs: Rate(MigrationBottleneck.Transform)),
                    (Stage: MigrationBottleneck.Network, Docs: Rate(MigrationBottleneck.Network) / BytesPerDocument),
                    (Stage: MigrationBottleneck.TargetWrite, Docs: Rate(MigrationBottleneck.TargetWrite)),
                }
                .Where(s => _stages[(int)s.Stage].Elapsed > TimeSpan.Zero)
                .OrderBy(s => s.Docs)
                .ToList();
            var bottleneck = ranked.Count >= 2 && ranked[0].Docs < ranked[1].Docs ? ranked[0].Stage : MigrationBottleneck.Unknown;
            return new ThroughputSnapshot(
                Rate(MigrationBottleneck.SourceRead),
                Rate(MigrationBottleneck.Transform),
                Rate(MigrationBottleneck.Network),
                Rate(MigrationBottleneck.TargetWrite),
                bottleneck);
        }
    }

    private void Record(MigrationBottleneck stage, long amount, TimeSpan elapsed)
    {
        lock (_gate)
        {
            var (total, time) = _stages[(int)stage];
            _stages[(int)stage] = (total + amount, time + elapsed);
        }
    }
}
