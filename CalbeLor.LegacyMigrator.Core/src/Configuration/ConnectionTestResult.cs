using CalbeLor.LegacyMigrator.Core.Security;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>Outcome of a connection test; messages never carry credentials.</summary>
public sealed record ConnectionTestResult(bool Success, string Message, string? ServerVersion, TimeSpan Elapsed)
{
    /// <summary>A failure described with the redacted target of <paramref name="connectionString"/>.</summary>
    public static ConnectionTestResult FromError(Exception error, string connectionString, TimeSpan elapsed) =>
        new(false, $"Could not connect to {ConnectionStringRedactor.Describe(connectionString)}: {ConnectionStringRedactor.Redact(error.Message)}", null, elapsed);

    public static ConnectionTestResult FromError(Exception error, TimeSpan elapsed) =>
        new(false, ConnectionStringRedactor.Redact(error.Message), null, elapsed);
}
