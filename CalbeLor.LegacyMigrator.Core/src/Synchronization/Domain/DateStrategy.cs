namespace CalbeLor.LegacyMigrator.Core.Synchronization.Domain;

/// <summary>How source records are filtered by date or watermark prior to preview/execute.</summary>
public enum DateStrategy { All, DateRange, Duration, SinceLastSuccessful, SpecificDay, CurrentDay, PreviousDay }
