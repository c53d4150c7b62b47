namespace CalbeLor.LegacyMigrator.Core.Abstractions;

/// <summary>Severity of a log entry shown in the app, least severe first.</summary>
public enum LogLevel
{
    Verbose,
    Debug,
    Information,
    Warning,
    Error,
    Fatal,
}
