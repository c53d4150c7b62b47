using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Resolves a line's item code to its <c>SKitsConfigs.EGCodes</c> row: the loaded codes, then the legacy aliases,
/// then a placeholder already made for it. What happens to a code that matches none of them is the
/// <see cref="MissingItemCodePolicy"/>'s choice.
/// </summary>
public static class ItemCodeResolver
{
    private const string PlaceholderPrefix = "[AUTO]";
    private const string EgCodesEntity = "SKitsConfigs.EGCodes";

    /// <returns>The EG code id, or null (after an error issue) when the document must be rejected.</returns>
    public static Guid? Resolve(
        MigrationRunContext context, MigrationModule module, string sourceTable, string sourceKey, string? itemCode,
        Guid? companyId, TableBuffer codesBuffer, string? description, out string resolvedItemCode)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(codesBuffer);
        var code = itemCode?.Trim() ?? string.Empty;
        resolvedItemCode = code;
        if (code.Length == 0)
        {
            context.Issues.Add(new MigrationIssue(module, sourceTable, sourceKey, "itemCode", MigrationIssue.Rules.UnresolvedItemCode,
                "The line has no item code.", IssueSeverity.Error));
            return null;
        }

        if (context.Lookups.ItemCodes.TryResolve(code, out var id)) return id;
        if (context.Lookups.ItemCodeAliases.TryResolve(code, out id, out var aliased))
        {
            resolvedItemCode = aliased;
            return id;
        }

        var placeholder = PlaceholderPrefix + code;
        if (context.Lookups.ItemCodes.TryResolve(placeholder, out id) || context.PendingItemCodes.TryGet(placeholder, out id))
        {
            resolvedItemCode = placeholder;
            return id;
        }

        if (context.Options.MissingItemCode != MissingItemCodePolicy.CreatePlaceholder)
        {
            context.Issues.Add(new MigrationIssue(module, sourceTable, sourceKey, "itemCode", MigrationIssue.Rules.UnresolvedItemCode,
                $"Item code '{code}' is in no item master; the document was quarantined.", IssueSeverity.Error));
            return null;
        }

        // The placeholder has a blank EGS number and is staged as pending, so it joins the lookup only if its batch commits.
        id = context.IdFor(EgCodesEntity, placeholder);
        codesBuffer.BeginRow(sourceTable, sourceKey);
        codesBuffer.SetGuid("Id", id);
        codesBuffer.SetString("ItemCode", placeholder);
        codesBuffer.SetString("EGSNum", string.Empty);
        codesBuffer.SetString("Description", string.IsNullOrWhiteSpace(description) ? code : description);
        codesBuffer.SetGuid("CompanyCodeId", companyId);
        codesBuffer.StampAudit(context.TenantId, context.MigrationUserId, DateTimeOffset.UtcNow);
        codesBuffer.FinishRow();
        context.PendingItemCodes.Add(placeholder, id);
        context.Issues.Add(new MigrationIssue(module, sourceTable, sourceKey, "itemCode", MigrationIssue.Rules.UnresolvedItemCode,
            $"Item code '{code}' is in no item master; placeholder '{placeholder}' was created for it.", IssueSeverity.Warning));
        resolvedItemCode = placeholder;
        return id;
    }
}

/// <summary>The target status vocabulary the migrators write.</summary>
public static class TargetStatuses
{
    /// <summary>A document that never reached the tax authority.</summary>
    public const string AwaitingSubmission = "AwaitingSubmission";

    /// <summary>A receipt with no mapped status never reached the tax authority.</summary>
    public static string ForArrivingReceipt(string? mappedStatus) =>
        string.IsNullOrWhiteSpace(mappedStatus) ? AwaitingSubmission : mappedStatus.Trim();

    public static bool IsAwaitingSubmission(string status) =>
        string.Equals(status, AwaitingSubmission, StringComparison.OrdinalIgnoreCase);
}
