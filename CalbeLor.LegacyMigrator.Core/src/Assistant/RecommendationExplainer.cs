/*
 * Maps a recommendation code to a one-sentence explanation, which MigrationAssistant.Build
 * attaches as Why when a record has none. Matching is exact, and any code not listed gets the
 * generic fallback sentence, such as an unrecognised profiling finding code passed through Build's
 * default arm.
 */
namespace CalbeLor.LegacyMigrator.Core.Assistant;

/// <summary>One-line, jargon-free explanation attached to every recommendation.</summary>
public static class RecommendationExplainer
{
    /// <summary>
    /// The settings code UnmappedOrganisations and the profiling code UnmappedOrganisation share
    /// one explanation here. Unlike Build's case-insensitive grouping, this switch is
    /// case-sensitive, so a code that differs only in letter case falls to the default arm.
    /// </summary>
    public static string Explain(string code) => code switch
    {
        "PreflightBlocked" =>
            "A blocking preflight check means Start would refuse or produce unsafe writes. Fix the named check first.",
        "RemapBranches" =>
            "Branch TargetIds from another environment (e.g. Dev GUID on Production) cause FK failures on Invoices.Branches.",
        "IncludeItemCodes" =>
            "Document lines resolve EGCodeId against the catalogue. Without Item codes (or a filled EGCodes table), lines quarantine.",
        "UnmappedOrganisations" or "UnmappedOrganisation" =>
            "Legacy ComId/BrnId/PosId are integers; CalbeLor uses GUIDs. Unmapped orgs leave documents without a valid company/branch/POS.",
        "ApiKeyMissing" =>
            "Secure Migration API authenticates every handshake/session/batch with the X-Api-Key header.",
        "RetriesDisabled" =>
            "Large sources hit transient SQL/network faults; MaxRetries=0 turns those into hard batch failures.",
        "DryRunLeftOnBeforeMigrating" =>
            "Dry run transforms and validates but commits nothing. Confirming production while Dry run is on only rehearses.",
        "TableLockOnPopulatedTarget" =>
            "TABLOCK on a busy tenant can block interactive users and lengthen migration windows.",
        "SkipAlreadyMigratedOffOnResume" =>
            "Resuming without skip-already-migrated can duplicate rows that the ledger already recorded.",
        "AdjustBatchSize" =>
            "When write/network is the bottleneck, smaller batches reduce payload pressure and timeout risk.",
        "RaisePipelineDepth" =>
            "When source read is slow relative to writes, deeper pipeline keeps the writer fed.",
        "RunDryRunFirst" =>
            "A dry run surfaces quarantine rules and mapping gaps without changing production data.",
        "EmptySource" =>
            "Zero discovered headers usually means the wrong legacy database or filtered modules.",
        "Healthy" =>
            "No blocking signals from the last assessment. Still prefer a dry run before production cutover.",
        "DuplicateSourceKey" =>
            "The same internalID appears more than once in the source (typically a document re-submitted "
            + "to ETA). The extractor keeps the accepted submission, else the latest issue date, and "
            + "reports the dropped rows as DuplicateKey warnings.",
        "EmptyItemCode" =>
            "Blank item codes cannot resolve to EGCodes without placeholder policy — review volume before relying on placeholders.",
        _ => "Review the detail and suggested action. Recommendations never change settings by themselves.",
    };
}
