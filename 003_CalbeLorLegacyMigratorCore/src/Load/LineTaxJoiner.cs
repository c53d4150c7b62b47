using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Transform;

namespace CalbeLor.LegacyMigrator.Core.Load;

// SKELETON (issue 4)
public readonly record struct LineTaxJoin(LineTaxJoinKind Kind, bool IsMatched, Guid LineId);

public static class LineTaxJoiner
{
    public static LineTaxJoin Resolve(string? lineCode, Dictionary<string, Guid> lineIds, OrphanLineTaxPolicy policy) =>
        throw new NotImplementedException();

    public static string Describe(LineTaxJoin join, string? lineCode, int lineCount) => throw new NotImplementedException();
}
