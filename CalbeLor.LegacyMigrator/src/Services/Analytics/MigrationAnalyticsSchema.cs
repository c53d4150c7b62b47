/*
 * Holds the SQLite script that sets up the migration analytics database: a run table and four
 * child tables tied to it by RunId, for per-module counts, throughput samples, error tallies and
 * reconciliation snapshots.
 */
namespace CalbeLor.LegacyMigrator.Services.Analytics;

/// <summary>SQLite bootstrap for migration analytics.</summary>
internal static class MigrationAnalyticsSchema
{
    /// <summary>
    /// Equals the user_version that the script sets at its end, so a database's stored version can
    /// be compared with it.
    /// </summary>
    public const int CurrentVersion = 1;

    public const string BootstrapSql = """
PRAGMA journal_mode=WAL;
PRAGMA foreign_keys=ON;

CREATE TABLE IF NOT EXISTS migration_runs (
    Id TEXT NOT NULL PRIMARY KEY,
    StartedAtUtc TEXT NOT NULL,
    EndedAtUtc TEXT NULL,
    Status TEXT NOT NULL,
    SourceSystem TEXT NULL,
    SourceDatabase TEXT NULL,
    TargetMode TEXT NULL,
    Environment TEXT NULL,
    Total INTEGER NOT NULL DEFAULT 0,
    Processed INTEGER NOT NULL DEFAULT 0,
    Succeeded INTEGER NOT NULL DEFAULT 0,
    Failed INTEGER NOT NULL DEFAULT 0,
    Skipped INTEGER NOT NULL DEFAULT 0,
    WarningCount INTEGER NOT NULL DEFAULT 0,
    ErrorCount INTEGER NOT NULL DEFAULT 0,
    DurationMs INTEGER NOT NULL DEFAULT 0,
    HealthScore INTEGER NOT NULL DEFAULT 0,
    ProfileName TEXT NULL,
    CurrentModule TEXT NULL,
    CurrentStage TEXT NULL
);

CREATE TABLE IF NOT EXISTS run_modules (
    RunId TEXT NOT NULL,
    Module TEXT NOT NULL,
    SourceCount INTEGER NOT NULL DEFAULT 0,
    TargetCount INTEGER NOT NULL DEFAULT 0,
    Succeeded INTEGER NOT NULL DEFAULT 0,
    Failed INTEGER NOT NULL DEFAULT 0,
    Skipped INTEGER NOT NULL DEFAULT 0,
    Duplicates INTEGER NOT NULL DEFAULT 0,
    ValidationErrors INTEGER NOT NULL DEFAULT 0,
    DurationMs INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (RunId, Module),
    FOREIGN KEY (RunId) REFERENCES migration_runs(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS throughput_samples (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RunId TEXT NOT NULL,
    CapturedAtUtc TEXT NOT NULL,
    RecordsPerSecond REAL NOT NULL DEFAULT 0,
    ProcessedCumulative INTEGER NOT NULL DEFAULT 0,
    Module TEXT NULL,
    FOREIGN KEY (RunId) REFERENCES migration_runs(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS IX_throughput_samples_RunId_Captured
    ON throughput_samples(RunId, CapturedAtUtc);

CREATE TABLE IF NOT EXISTS error_tallies (
    RunId TEXT NOT NULL,
    Category TEXT NOT NULL,
    Module TEXT NULL,
    Count INTEGER NOT NULL DEFAULT 0,
    SampleReason TEXT NULL,
    PRIMARY KEY (RunId, Category, Module),
    FOREIGN KEY (RunId) REFERENCES migration_runs(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS reconciliation_snapshots (
    RunId TEXT NOT NULL,
    Module TEXT NOT NULL,
    Metric TEXT NOT NULL,
    SourceValue REAL NOT NULL DEFAULT 0,
    TargetValue REAL NOT NULL DEFAULT 0,
    Matched INTEGER NOT NULL DEFAULT 0,
    Status TEXT NOT NULL,
    PRIMARY KEY (RunId, Module, Metric),
    FOREIGN KEY (RunId) REFERENCES migration_runs(Id) ON DELETE CASCADE
);

PRAGMA user_version = 1;
""";
}
