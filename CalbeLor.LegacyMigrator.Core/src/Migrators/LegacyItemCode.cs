/*
 * Immutable legacy item code row holding bilingual names, an optional activity window and its
 * system items.
 */
namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>
/// Record equality compares SystemItems by list reference, not contents.
/// </summary>
public sealed record LegacyItemCode
(
    int ComId,
    string CodeType,
    string SysItemId,
    string ParentCode,
    string ItemCode,
    string CodeName,
    string CodeNameAr,
    DateTime? ActiveFrom,
    DateTime? ActiveTo,
    string Description,
    string DescriptionAr,
    string RequestReason,
    string LinkedCode,
    string CodeUsageRequestId,
    bool Active,
    string Unit,
    IReadOnlyList<LegacySystemItem> SystemItems
);
