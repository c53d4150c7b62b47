namespace CalbeLor.LegacyMigrator.Core.Engine;

using System.Diagnostics;
using CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Thread-safe accumulator behind a module's <see cref="ModuleProgress"/>. Processing
/// threads record batch outcomes; observers take immutable snapshots. Lock-based rather
/// than Interlocked-per-counter so elapsed time and counts stay mutually consistent.
/// </summary>
public sealed class ModuleProgressTracker
{
    private readonly Stopwatch _stopwatch = new();
    private readonly Lock _gate = new();

    private long _total;
    private long _processed;
    private long _succeeded;
    private long _failed;
    private long _skipped;
    private long _duplicatesPrevented;
    private int _batches;
    private string _stage = string.Empty;
    private ModuleState _state;

    public ModuleProgressTracker(MigrationModule module) => Module = module;

    public MigrationModule Module { get; }

    public void SetTotal(long total)
    {
        // Not validated; 0 is treated downstream as an unknown total.
        using (_gate.EnterScope()) _total = total;
    }

    public void SetState(ModuleState state, string? stage = null)
    {
        using (_gate.EnterScope())
        {
            _state = state;
            // A null stage keeps the previous stage text.
            if (stage is not null) _stage = stage;

            if (state is ModuleState.Preparing or ModuleState.Running)
            {
                // Elapsed accumulates across Preparing and Running; a stopped stopwatch resumes
                // from its earlier value rather than resetting, so paused time is not counted.
                // States not listed here leave it untouched.
                if (!_stopwatch.IsRunning) _stopwatch.Start();
            }
            else if (state is ModuleState.Paused or ModuleState.Completed or ModuleState.Failed or ModuleState.Cancelled)
            {
                _stopwatch.Stop();
            }
        }
    }

    public void Record(long succeeded, long failed, long skipped, long duplicatesPrevented = 0)
    {
        using (_gate.EnterScope())
        {
            _succeeded += succeeded;
            _failed += failed;
            _skipped += skipped;
            _duplicatesPrevented += duplicatesPrevented;
            _batches++;
            // Processed is always the sum of the three outcomes; duplicates prevented are tallied
            // separately and never added to it. Arguments are not checked, so negative values
            // lower the counts.
            _processed += succeeded + failed + skipped;
        }
    }

    /// <summary>Batches recorded so far; each <see cref="Record"/> call is one batch.</summary>
    public int BatchesRecorded
    {
        get
        {
            using (_gate.EnterScope()) return _batches;
        }
    }

    public ModuleProgress Snapshot()
    {
        // Counts and elapsed are read under one lock, so the rate and ETA derived from a snapshot
        // come from matching values.
        using (_gate.EnterScope())
        {
            return new ModuleProgress
            {
                Module = Module,
                State = _state,
                Stage = _stage,
                Total = _total,
                Processed = _processed,
                Succeeded = _succeeded,
                Failed = _failed,
                Skipped = _skipped,
                DuplicatesPrevented = _duplicatesPrevented,
                Elapsed = _stopwatch.Elapsed,
            };
        }
    }
}
