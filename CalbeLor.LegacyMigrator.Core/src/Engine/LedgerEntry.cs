/*
 * Immutable record linking a module's source table and key to a status, optional target id and
 * message.
 */
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Equality compares all six values rather than references.
/// </summary>
public sealed record LedgerEntry(
    MigrationModule Module,
    string SourceTable,
    string SourceKey,
    Guid? TargetId,
    LedgerStatus Status,
    string? Message);
