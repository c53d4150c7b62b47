namespace CalbeLor.LegacyMigrator.Core.Validation;

/// <summary>
/// One named pre-flight comparison result from <c>PreflightInspector</c> —
/// pure data, no policy or exit-code meaning. The source-connected pre-flight step
/// (<c>PreflightRunner</c>) conservatively escalates any
/// <see cref="PreflightStatus.Mismatch"/> to a run-aborting <c>InvariantException</c>
/// regardless of module options.
/// </summary>
/// <param name="Name">Stable, machine-readable check identifier (for example
/// <c>"linecount.imdata"</c>) — joined to <c>DestinationRowCounts</c> keys and used as the
/// deterministic ordering key for equal-status ties.</param>
/// <param name="Status">How the observed value compared to the expectation.</param>
/// <param name="Message">Human-readable summary — must not contain credential material,
/// connection strings, or full SQL text.</param>
/// <param name="Details">Optional extra diagnostic lines, for example bounded mismatch
/// samples. Empty when not needed; <c>PreflightRunner</c>'s value-mismatch detail is capped
/// at 10 entries.</param>
public sealed record PreflightCheck(
    string Name,
    PreflightStatus Status,
    string Message,
    IReadOnlyList<string> Details)
{
    /// <summary>Convenience constructor with no detail lines, for checks that need none.</summary>
    public PreflightCheck(string name, PreflightStatus status, string message)
        : this(name, status, message, Array.Empty<string>()) { }
}
