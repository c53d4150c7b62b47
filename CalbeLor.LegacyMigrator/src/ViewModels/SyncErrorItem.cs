/*
 * Immutable record pairing a sync error category with title and detail text.
 */
using CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed record SyncErrorItem(SyncErrorCategory Category, string Title, string Detail);
