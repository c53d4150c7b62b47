namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>
/// Which column/value the caller supplied as date evidence for one document.
/// Recorded in <see cref="DecodedDate.Source"/>.
/// </summary>
public enum DateSource
{
    /// <summary>
    /// Zero is the default, meaning no date evidence was found.
    /// </summary>
    None = 0,
    JsonPayload = 1,
    NumericDate = 2,
    TextColumn = 3
}
