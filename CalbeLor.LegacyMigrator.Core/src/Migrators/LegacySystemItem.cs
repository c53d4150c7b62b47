/*
 * Immutable legacy system item row exposing two computed string keys.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace CalbeLor.LegacyMigrator.Core.Migrators;

public sealed record LegacySystemItem
(
    int SystemItemsCode,
    string ItemCode,
    string CodeUsageRequestId,
    string GroupId,
    string DescEn,
    string DescAr,
    string GroupDescEn,
    string GroupDescAr
)
{
    /// <summary>
    /// Trimmed CodeUsageRequestId when non-blank, otherwise SystemItemsCode, e.g. 42 yields "42".
    /// </summary>
    [JsonIgnore]
    public string SysId =>
        !string.IsNullOrWhiteSpace(CodeUsageRequestId)
            ? CodeUsageRequestId.Trim()
            : SystemItemsCode.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Always SystemItemsCode, ignoring CodeUsageRequestId; neither key is serialized to JSON.
    /// </summary>
    [JsonIgnore]
    public string LedgerKey => SystemItemsCode.ToString(CultureInfo.InvariantCulture);
}
