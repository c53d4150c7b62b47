namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Cooperative pause/resume for a running migration: workers waiting on the token
/// <b>block while paused</b> instead of issuing more SQL, so a double-check is possible
/// without aborting — resuming continues exactly where it stopped.
/// </summary>
/// <remarks>
/// Pausing is independent of cancellation: a paused migration still stops cleanly when
/// cancelled.
/// </remarks>
public sealed class PauseTokenSource : IDisposable
{
    private readonly Lock _gate = new();
    private volatile TaskCompletionSource _resumeSignal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _isPaused;
    private bool _disposed;

    public PauseTokenSource()
    {
        // Starts completed, so a worker calling WaitAsync before any Pause gets a finished task
        // and never blocks.
        _resumeSignal.SetResult();
    }

    /// <summary>True while workers are held.</summary>
    public bool IsPaused
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _isPaused;
            }
        }
    }

    /// <summary>
    /// The token handed to the workers. The returned value is a struct that observes the
    /// live source, so a token captured before a pause still sees it.
    /// </summary>
    public PauseToken Token => new(this);

    /// <summary>Holds workers. Idempotent until the next <see cref="Resume"/>.</summary>
    public void Pause()
    {
        using (_gate.EnterScope())
        {
            if (_isPaused || _disposed)
            {
                return;
            }

            _isPaused = true;
            // A completed TaskCompletionSource cannot be reset, so each pause gets a new one.
            // Asynchronous continuations stop released workers from running inline inside Resume
            // while _gate is held.
            _resumeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>Lets paused workers continue from where they stopped.</summary>
    public void Resume()
    {
        using (_gate.EnterScope())
        {
            if (!_isPaused || _disposed)
            {
                return;
            }

            _isPaused = false;
            // Completing this pause's task releases every worker awaiting it at once.
            _resumeSignal.TrySetResult();
        }
    }

    /// <summary>Releases any worker still blocked so the migration can finish tearing down.</summary>
    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Clearing the pause and completing the signal lets blocked workers return. Once
            // _disposed is set, Pause and Resume do nothing.
            _isPaused = false;
            _resumeSignal.TrySetResult();
        }
    }

    internal Task WaitAsync()
    {
        using (_gate.EnterScope())
        {
            return _resumeSignal.Task;
        }
    }
}

/// <summary>The consumer-side observer of a <see cref="PauseTokenSource"/>.</summary>
public readonly struct PauseToken : IEquatable<PauseToken>
{
    private readonly PauseTokenSource? _source;

    public PauseToken(PauseTokenSource source)
    {
        _source = source;
    }

    /// <summary>A token that is never paused (no source attached).</summary>
    public static PauseToken None => default;

    public bool IsPaused => _source?.IsPaused ?? false;

    /// <summary>Returns immediately unless paused; otherwise blocks until resumed (or cancelled).</summary>
    public async Task WaitWhilePausedAsync(CancellationToken cancellationToken = default)
    {
        if (_source is null)
        {
            return;
        }

        // This loop re-checks after each wake-up. If Pause runs again right after Resume, it
        // installs a new signal and the worker waits again.
        while (_source.IsPaused)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The inner WaitAsync(cancellationToken) ends the wait with OperationCanceledException
            // on cancel, even while still paused.
            await _source.WaitAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tokens are equal when they share a source, so any two None tokens are equal.
    /// </summary>
    public bool Equals(PauseToken other) => ReferenceEquals(_source, other._source);

    public override bool Equals(object? obj) => obj is PauseToken other && Equals(other);

    public override int GetHashCode() => _source?.GetHashCode() ?? 0;

    public static bool operator ==(PauseToken left, PauseToken right) => left.Equals(right);

    public static bool operator !=(PauseToken left, PauseToken right) => !left.Equals(right);
}
