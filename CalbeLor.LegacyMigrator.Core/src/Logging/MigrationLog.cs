using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Logging;

/// <summary>Where run reports are written: the profile store's reports folder.</summary>
public static class MigrationLog
{
    public static string ReportDirectory => new ProfileStore().ReportsDirectory;

    /// <summary>A new time-stamped report file path, e.g. <c>failures-20260101-120000.csv</c>.</summary>
    public static string ReportPath(string kind, string extension) =>
        Path.Combine(ReportDirectory, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension}");
}
