namespace CalbeLor.LegacyMigrator.Core.Validation;

/// <summary>
/// One named pre-flight comparison result from <see cref="PreflightValidator"/> —
/// pure data, no policy or exit-code meaning.
/// </summary>
/// <param name="Name">Stable, machine-readable check identifier (for example
/// <c>"Target schema"</c>) — matched by <c>MigrationAssistant</c> and <c>MigrationReadinessScorer</c>.</param>
/// <param name="Status">How the observed value compared to the expectation.</param>
/// <param name="Message">Human-readable summary — must not contain credential material,
/// connection strings, or full SQL text.</param>
/// <param name="Details">Optional extra diagnostic lines, for example the missing tables.
/// Empty when not needed.</param>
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
