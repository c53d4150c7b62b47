/*
 * Carries an immutable record of sync health, holding a level, a message, the last and next sync
 * times, and the error and retry counts.
 */
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Abstractions;

public sealed record SyncHealthReport(
    SyncHealthLevel Level,
    string Message,
    DateTimeOffset? LastSuccessfulSync,
    DateTimeOffset? NextScheduledSync,
    int PendingErrors,
    int RetryQueueCount);
