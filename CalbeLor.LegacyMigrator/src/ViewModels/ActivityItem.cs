/*
 * Immutable record for one timestamped activity entry with category, message and severity text.
 */
namespace CalbeLor.LegacyMigrator.ViewModels;

public sealed record ActivityItem(DateTimeOffset Timestamp, string Category, string Message, string Severity);
