namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>Destination choice for sync scaffold.</summary>
public enum SyncDestinationChoice
{
    Database,
    RestApi,
}

/// <summary>Source choice for sync scaffold.</summary>
public enum SyncSourceChoice
{
    Mssql,
    ThirdPartyApi,
}

/// <summary>Scope choice for sync scaffold.</summary>
public enum SyncScopeChoice
{
    /// <summary>
    /// These values carry no payload; range and day choices need their dates held elsewhere.
    /// </summary>
    SinceLastSync,
    DateRange,
    Duration,
    All,
    CurrentDay,
    SpecificDay,
    PreviousDay,
}
