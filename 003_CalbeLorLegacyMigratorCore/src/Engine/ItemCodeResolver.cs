using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

// SKELETON (issue 4)
public static class ItemCodeResolver
{
    public static Guid? Resolve(
        MigrationRunContext context, MigrationModule module, string sourceTable, string sourceKey, string? itemCode,
        Guid? companyId, TableBuffer codesBuffer, string? description, out string resolvedItemCode) =>
        throw new NotImplementedException();
}

// SKELETON (issue 4)
public static class TargetStatuses
{
    public static string ForArrivingReceipt(string? mappedStatus) => throw new NotImplementedException();

    public static bool IsAwaitingSubmission(string status) => throw new NotImplementedException();
}
