namespace CalbeLor.LegacyMigrator.ViewModels;

/// <summary>Destination choice on the Synchronize page.</summary>
public enum SyncDestinationChoice
{
    Database,
    RestApi,
}

/// <summary>Source choice on the Synchronize page.</summary>
public enum SyncSourceChoice
{
    Mssql,
    ThirdPartyApi,
}

/// <summary>Scope choice on the Synchronize page.</summary>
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
