namespace CalbeLor.LegacyMigrator.Core.Transform;

/// <summary>
/// Per-document context a transform may need -- the current source row, the
/// site code, the run's profile key, and any join index prebuilt for the batch
/// (for example the Sent tax index).
/// </summary>
public interface IFieldTransform
{
    /// <summary>
    /// Name recorded so each transformed value traces back to its rule.
    /// </summary>
    string RuleName { get; }
    /// <summary>
    /// Context keys may be missing; transforms should handle absent entries and null source values.
    /// </summary>
    object? Apply(object? sourceValue, IReadOnlyDictionary<string, object?> context);
}
