/*
 * Carries a synchronization job with its per-record audits, issues, a clean flag and an optional
 * per-module progress breakdown.
 */
using CalbeLor.LegacyMigrator.Core.Engine;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

public sealed record SynchronizationJobResult(
    SynchronizationJob Job,
    IReadOnlyList<SyncRecordAudit> RecordAudits,
    IReadOnlyList<MigrationIssue> Issues,
    bool IsClean,
    IReadOnlyList<ModuleProgress>? ModuleBreakdown = null);
