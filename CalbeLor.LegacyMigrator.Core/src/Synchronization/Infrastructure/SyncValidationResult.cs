using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.Core.Synchronization.Infrastructure;

/// <summary>Outcome of one validation stage: valid, or the failures found.</summary>
public sealed record SyncValidationResult(bool IsValid, IReadOnlyList<(SyncErrorCategory Category, string Message)> Failures);
