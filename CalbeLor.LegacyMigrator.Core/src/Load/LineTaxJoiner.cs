using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Transform;

namespace CalbeLor.LegacyMigrator.Core.Load;

/// <summary>How one line tax found its line; <see cref="LineId"/> is set only when <see cref="IsMatched"/>.</summary>
public readonly record struct LineTaxJoin(LineTaxJoinKind Kind, bool IsMatched, Guid LineId);

/// <summary>Joins a line tax to a written line by line code, applying the <see cref="OrphanLineTaxPolicy"/> to a miss.</summary>
public static class LineTaxJoiner
{
    public static LineTaxJoin Resolve(string? lineCode, Dictionary<string, Guid> lineIds, OrphanLineTaxPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(lineIds);
        if (!string.IsNullOrWhiteSpace(lineCode) && lineIds.TryGetValue(lineCode, out var exact))
            return new(LineTaxJoinKind.Exact, true, exact);
        // The relaxation holds only when the document has exactly one line, so there is no line to guess between.
        return policy == OrphanLineTaxPolicy.AttachWhenSingleLine && lineIds.Count == 1
            ? new(LineTaxJoinKind.SingleLineFallback, true, lineIds.Values.First())
            : new(LineTaxJoinKind.Dropped, false, Guid.Empty);
    }

    public static string Describe(LineTaxJoin join, string? lineCode, int lineCount) => join.Kind switch
    {
        LineTaxJoinKind.Exact => $"Line code '{lineCode}' matched its line.",
        LineTaxJoinKind.SingleLineFallback => $"Line code '{lineCode}' matches no line; the tax was attached to the document's only line.",
        _ => $"Line code '{lineCode}' matches none of the document's {lineCount} line(s); the tax row was dropped.",
    };
}
