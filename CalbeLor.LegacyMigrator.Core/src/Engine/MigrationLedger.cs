/*
 * Keeps migration bookkeeping in the target SQL Server database under the Migration schema: a row
 * per run, a ledger row per migrated source record, and one resume cursor per module.
 * EnsureCreatedAsync builds those tables. StartRunAsync returns the run id that AppendAsync stamps
 * on ledger rows inside the caller's transaction, and CompleteRunAsync closes the run. Skip sets
 * come from two sources: keys already present in a module's destination table, found through
 * MigrationDestinationKeys, and ledger keys with status 'Migrated'. When the module's header table
 * is empty or missing, its Migrated ledger rows and its cursor are deleted instead of being
 * replayed. LoadSkipStateForBatchAsync does the same per batch by joining candidate keys on the
 * server rather than loading whole tables.
 */
using System.Data;
using System.Globalization;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Drives the resume path: which <see cref="LedgerEntry.SourceKey"/> values were already migrated for
/// a module, and records what each run did.
/// </summary>
public sealed class MigrationLedger
{
    /// <summary>
    /// Each instance method opens and disposes its own connection from this string, so no
    /// connection or transaction is shared between calls; only the static AppendAsync works on a
    /// connection the caller supplies.
    /// </summary>
    private readonly string _connectionString;

    // One cursor per module: the last source key a run selected.
    private const string CursorTableSql =
        "\r\nIF OBJECT_ID('Migration.ModuleCursors', 'U') IS NULL\r\n" +
        "CREATE TABLE Migration.ModuleCursors\r\n(\r\n" +
        "    Module      nvarchar(40)   NOT NULL CONSTRAINT PK_ModuleCursors PRIMARY KEY,\r\n" +
        "    SourceCursor nvarchar(200)  NOT NULL,\r\n" +
        "    UpdatedAt   datetimeoffset NOT NULL CONSTRAINT DF_ModuleCursors_UpdatedAt DEFAULT SYSDATETIMEOFFSET()\r\n);";

    /// <summary>
    /// The string is stored as given and not checked here; nothing connects until a method runs.
    /// </summary>
    public MigrationLedger(string targetConnectionString)
    {
        _connectionString = targetConnectionString;
    }

    /// <summary>
    /// Creates the ledger schema and its tables and indexes when they are missing.
    /// </summary>
    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Every statement is guarded by an existence check, so running the batch again changes
        // nothing. CREATE SCHEMA goes through EXEC because T-SQL requires it to be alone in its
        // batch. CursorTableSql starts with a line break, so it is appended after the last index
        // statement as a separate statement.
        const string Sql =
            "IF SCHEMA_ID('Migration') IS NULL\r\n    EXEC('CREATE SCHEMA [Migration]');\r\n\r\n" +
            "IF OBJECT_ID('Migration.MigrationRuns', 'U') IS NULL\r\n" +
            "CREATE TABLE Migration.MigrationRuns\r\n(\r\n" +
            "    RunId           uniqueidentifier NOT NULL CONSTRAINT PK_MigrationRuns PRIMARY KEY,\r\n" +
            "    TenantId        nvarchar(46)     NOT NULL,\r\n" +
            "    SourceDatabase  nvarchar(256)    NOT NULL,\r\n" +
            "    Modules         nvarchar(200)    NOT NULL,\r\n" +
            "    DryRun          bit              NOT NULL,\r\n" +
            "    ToolVersion     nvarchar(50)     NOT NULL,\r\n" +
            "    StartedAt       datetimeoffset   NOT NULL,\r\n" +
            "    CompletedAt     datetimeoffset   NULL,\r\n" +
            "    Status          nvarchar(20)     NOT NULL,\r\n" +
            "    Notes           nvarchar(max)    NULL\r\n);\r\n\r\n" +
            "IF OBJECT_ID('Migration.MigrationRecords', 'U') IS NULL\r\n" +
            "CREATE TABLE Migration.MigrationRecords\r\n(\r\n" +
            "    Id           bigint           IDENTITY(1,1) CONSTRAINT PK_MigrationRecords PRIMARY KEY,\r\n" +
            "    RunId        uniqueidentifier NOT NULL,\r\n" +
            "    Module       nvarchar(40)     NOT NULL,\r\n" +
            "    SourceTable  nvarchar(128)    NOT NULL,\r\n" +
            "    SourceKey    nvarchar(200)    NOT NULL,\r\n" +
            "    TargetId     uniqueidentifier NULL,\r\n" +
            "    Status       nvarchar(20)     NOT NULL,\r\n" +
            "    Message      nvarchar(1000)   NULL,\r\n" +
            "    RecordedAt   datetimeoffset   NOT NULL CONSTRAINT DF_MigrationRecords_RecordedAt DEFAULT SYSDATETIMEOFFSET()\r\n);\r\n\r\n" +
            "-- Drives the resume path: \"which keys for this module already migrated\".\r\n" +
            "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_MigrationRecords_Module_SourceKey')\r\n" +
            "    CREATE INDEX IX_MigrationRecords_Module_SourceKey\r\n" +
            "        ON Migration.MigrationRecords (Module, SourceKey) INCLUDE (Status, TargetId);\r\n\r\n" +
            "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_MigrationRecords_RunId')\r\n" +
            "    CREATE INDEX IX_MigrationRecords_RunId ON Migration.MigrationRecords (RunId);" +
            CursorTableSql;
        // The 120 second timeout covers the whole DDL batch, including index creation on an
        // existing ledger.
        await using SqlCommand command = new(Sql, connection) { CommandTimeout = 120 };
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Moves a module's resume cursor forward.</summary>
    public async Task AdvanceCursorAsync(MigrationModule module, string cursor, CancellationToken cancellationToken = default)
    {
        // Blank cursors and modules without resume support return before any connection opens, so
        // SentInvoices never gets a cursor row.
        if (string.IsNullOrWhiteSpace(cursor) || !SupportsResumeCursor(module))
        {
            return;
        }

        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Prefixing CursorTableSql creates the cursor table on first use; the Migration schema
        // itself must already exist. The UPDATE rewrites an existing row. @@ROWCOUNT 0 means the
        // module had no row, so one is inserted, and UpdatedAt then comes from its column default.
        const string Sql =
            CursorTableSql + "\r\n" +
            "UPDATE Migration.ModuleCursors SET SourceCursor = @Cursor, UpdatedAt = SYSDATETIMEOFFSET() WHERE Module = @Module;\r\n" +
            "IF @@ROWCOUNT = 0\r\n" +
            "    INSERT INTO Migration.ModuleCursors (Module, SourceCursor) VALUES (@Module, @Cursor);";
        await using SqlCommand command = new(Sql, connection);
        // The module is stored by enum name, which is the text LoadCursorsAsync parses back.
        command.Parameters.AddWithValue("@Module", module.ToString());
        // The cursor is trimmed and then cut to the column width, so a 250-character cursor is
        // stored as its first 200 characters.
        command.Parameters.Add("@Cursor", SqlDbType.NVarChar, 200).Value = Clamp(cursor.Trim(), 200);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Loads the durable resume cursor for each module that has one.</summary>
    public async Task<Dictionary<MigrationModule, string>> LoadCursorsAsync(CancellationToken cancellationToken = default)
    {
        Dictionary<MigrationModule, string> cursors = new();
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // When the cursor table is missing, RETURN ends the batch before any SELECT, the read loop
        // sees no rows, and an empty dictionary is returned.
        const string Sql =
            "IF OBJECT_ID('Migration.ModuleCursors', 'U') IS NULL\r\n    RETURN;\r\n" +
            "SELECT Module, SourceCursor FROM Migration.ModuleCursors;";
        await using SqlCommand command = new(Sql, connection);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows whose Module text no longer parses to an enum member, or that name a module
            // without resume support, are skipped without error. The parse ignores case.
            if (Enum.TryParse<MigrationModule>(reader.GetString(0), ignoreCase: true, out MigrationModule module)
                && SupportsResumeCursor(module))
            {
                // Module is the table's primary key, so each module is seen at most once and the
                // indexer never overwrites.
                cursors[module] = reader.GetString(1);
            }
        }
        return cursors;
    }

    /// <summary>
    /// SentInvoices is the only module excluded; any other value supports a cursor.
    /// </summary>
    public static bool SupportsResumeCursor(MigrationModule module)
        => module != MigrationModule.SentInvoices;

    /// <summary>Drops the resume cursors of the given modules.</summary>
    public async Task ResetCursorsAsync(IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // Duplicates are removed before the set is built, and an empty selection returns without
        // opening a connection.
        List<MigrationModule> selected = modules.Distinct().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The module names travel as one parameter. The DELETE text only interpolates the table
        // expression and value column that SqlValueSet generates, never the names themselves.
        SqlValueSet moduleSet = await SqlValueSet.CreateAsync(
            connection,
            "@Modules",
            "m",
            "nvarchar(40)",
            selected.Select(static x => x.ToString()),
            cancellationToken).ConfigureAwait(false);
        // The RETURN guard makes the reset do nothing when the cursor table was never created.
        string sql =
            "IF OBJECT_ID('Migration.ModuleCursors', 'U') IS NULL\r\n    RETURN;\r\n" +
            $"DELETE FROM Migration.ModuleCursors WHERE Module IN (SELECT {moduleSet.ValueExpression} FROM {moduleSet.FromClause});";
        await using SqlCommand command = new(sql, connection);
        command.Parameters.Add(moduleSet.Parameter);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<Guid> StartRunAsync(
        string tenantId,
        string sourceDatabase,
        IEnumerable<MigrationModule> modules,
        bool dryRun,
        string toolVersion,
        CancellationToken cancellationToken = default)
    {
        // The id is generated on the client and returned, so the caller can pass it to AppendAsync
        // and CompleteRunAsync.
        Guid runId = Guid.NewGuid();
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // StartedAt is taken from the server clock and Status starts as 'Running'. CompletedAt and
        // Notes stay NULL until CompleteRunAsync runs.
        const string Sql =
            "INSERT INTO Migration.MigrationRuns\r\n" +
            "    (RunId, TenantId, SourceDatabase, Modules, DryRun, ToolVersion, StartedAt, Status)\r\n" +
            "VALUES\r\n" +
            "    (@RunId, @TenantId, @SourceDatabase, @Modules, @DryRun, @ToolVersion, SYSDATETIMEOFFSET(), 'Running');";
        await using SqlCommand command = new(Sql, connection);
        command.Parameters.AddWithValue("@RunId", runId);
        command.Parameters.AddWithValue("@TenantId", tenantId);
        command.Parameters.AddWithValue("@SourceDatabase", sourceDatabase);
        // Modules are joined by enum name with commas, so a single SentInvoices is stored as
        // "SentInvoices". The joined text is not clamped, so it has to fit nvarchar(200).
        command.Parameters.AddWithValue("@Modules", string.Join(',', modules));
        command.Parameters.AddWithValue("@DryRun", dryRun);
        command.Parameters.AddWithValue("@ToolVersion", toolVersion);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        return runId;
    }

    /// <summary>
    /// Only the row with this run id is updated. An unknown id updates nothing, and the
    /// affected-row count is ignored, so no error is raised.
    /// </summary>
    public async Task CompleteRunAsync(Guid runId, string status, string? notes, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        const string Sql =
            "UPDATE Migration.MigrationRuns\r\n" +
            "SET    CompletedAt = SYSDATETIMEOFFSET(), Status = @Status, Notes = @Notes\r\n" +
            "WHERE  RunId = @RunId;";
        await using SqlCommand command = new(Sql, connection);
        command.Parameters.AddWithValue("@RunId", runId);
        command.Parameters.AddWithValue("@Status", status);
        // A null Value on an ADO.NET parameter means no value is sent, so DBNull is passed to
        // store SQL NULL.
        command.Parameters.AddWithValue("@Notes", notes ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects every distinct key recorded as 'Migrated' for the module across all runs. The
    /// Module, SourceKey index serves this query, and the longer 300 second timeout allows for
    /// large ledgers.
    /// </summary>
    public async Task<HashSet<string>> LoadMigratedKeysAsync(
        MigrationModule module,
        CancellationToken cancellationToken = default)
    {
        // Ordinal comparison, so keys that differ only in case stay separate here even if the
        // database collation treats them as equal.
        HashSet<string> keys = new(StringComparer.Ordinal);

        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        const string Sql =
            "SELECT DISTINCT SourceKey\r\n" +
            "FROM   Migration.MigrationRecords\r\n" +
            "WHERE  Module = @Module AND Status = 'Migrated';";
        await using SqlCommand command = new(Sql, connection) { CommandTimeout = 300 };
        command.Parameters.AddWithValue("@Module", module.ToString());

        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            keys.Add(reader.GetString(0));
        }

        return keys;
    }

    /// <summary>
    /// The ledger's <b>Migrated</b> source keys for a module. When the given header table is empty or
    /// missing, those ledger rows and the module's resume cursor are cleared and an empty set is returned.
    /// </summary>
    public async Task<HashSet<string>> LoadSkipKeysAsync(
        MigrationModule module,
        string? headerSchema,
        string? headerTable,
        CancellationToken cancellationToken = default)
    {
        // With no ledger keys there is nothing to clear, and without a header table name there is
        // nothing to probe, so the ledger keys are returned as they are.
        HashSet<string> keys = await LoadMigratedKeysAsync(module, cancellationToken).ConfigureAwait(false);
        if (keys.Count == 0 || string.IsNullOrWhiteSpace(headerSchema) || string.IsNullOrWhiteSpace(headerTable))
        {
            return keys;
        }

        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Both names go through QUOTENAME before OBJECT_ID, so they are resolved only as
        // identifiers. The probe yields 1 only when the table exists and at least one of its
        // sys.partitions entries reports rows; otherwise it yields 0.
        const string Sql =
            "DECLARE @id int = OBJECT_ID(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), 'U');\r\n" +
            "SELECT CASE\r\n" +
            "         WHEN @id IS NULL THEN 0\r\n" +
            "         WHEN EXISTS (\r\n" +
            "             SELECT 1\r\n" +
            "             FROM   sys.tables AS t\r\n" +
            "             WHERE  t.object_id = @id\r\n" +
            "               AND  EXISTS (SELECT 1 FROM sys.partitions AS p WHERE p.object_id = @id AND p.rows > 0)\r\n" +
            "         ) THEN 1\r\n" +
            "         ELSE 0\r\n" +
            "       END;";

        await using (SqlCommand probe = new(Sql, connection))
        {
            probe.Parameters.AddWithValue("@Schema", headerSchema);
            probe.Parameters.AddWithValue("@Table", headerTable);
            object? present = await probe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // The scalar is always 0 or 1 from the CASE, so the conversion reduces it to a yes or
            // no.
            bool headerHasRows = Convert.ToInt32(present, CultureInfo.InvariantCulture) == 1;
            if (headerHasRows)
            {
                return keys;
            }
        }

        // The ledger can outlive the destination it indexed. Replaying those keys as "already migrated"
        // would skip every source row while the destination is in fact empty, so the module's ledger is
        // cleared first.
        const string ClearSql =
            "DELETE FROM Migration.MigrationRecords\r\n" +
            "WHERE  Module = @Module AND Status = 'Migrated';";
        // Only the module's 'Migrated' rows are deleted, across all runs; rows with other statuses
        // stay for inspection.
        await using (SqlCommand clear = new(ClearSql, connection))
        {
            clear.Parameters.AddWithValue("@Module", module.ToString());
            int cleared = await clear.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The warning is written even when the count is 0, for example when another caller
            // already cleared the keys.
            Serilog.Log.Warning(
                "{Module}: cleared {Count} orphan ledger key(s) because [{Schema}].[{Table}] is empty or missing; a re-run after truncate will write again.",
                module, cleared, headerSchema, headerTable);
        }

        // The cursor belongs to the same cleared lineage.
        await ResetCursorsAsync(new[] { module }, cancellationToken).ConfigureAwait(false);
        // A fresh empty set is returned, not the keys just deleted, so the caller treats every
        // source row as still to migrate.
        return new HashSet<string>();
    }

    /// <summary>
    /// Every non-null, non-empty value of <paramref name="keyColumn"/> in <c>[schema].[table]</c>,
    /// trimmed and collected with <paramref name="comparer"/>.
    /// </summary>
    public async Task<HashSet<string>> LoadDestinationSourceKeysAsync(
        string schema,
        string table,
        string keyColumn,
        StringComparer comparer,
        CancellationToken cancellationToken = default)
    {
        // Schema, table and column must be non-blank and the comparer non-null; these checks run
        // before any connection opens.
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyColumn);
        ArgumentNullException.ThrowIfNull(comparer);

        HashSet<string> keys = new(comparer);
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The outer batch checks that the table and column exist and RETURNs without a result set
        // otherwise. The inner statement is built from QUOTENAME'd identifiers and run with
        // sp_executesql. It casts the key to nvarchar(200), which cuts longer text, and drops NULL
        // and blank values.
        const string Sql =
            "IF OBJECT_ID(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), 'U') IS NULL\r\n    RETURN;\r\n\r\n" +
            "IF COL_LENGTH(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), @KeyColumn) IS NULL\r\n    RETURN;\r\n\r\n" +
            "DECLARE @sql nvarchar(max) =\r\n" +
            "    N'SELECT DISTINCT CAST(' + QUOTENAME(@KeyColumn) + N' AS nvarchar(200)) AS SourceKey ' +\r\n" +
            "    N'FROM ' + QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table) + N' ' +\r\n" +
            "    N'WHERE ' + QUOTENAME(@KeyColumn) + N' IS NOT NULL ' +\r\n" +
            "    N'AND LTRIM(RTRIM(CAST(' + QUOTENAME(@KeyColumn) + N' AS nvarchar(200)))) <> N''''';\r\n" +
            "EXEC sp_executesql @sql;";

        await using SqlCommand command = new(Sql, connection) { CommandTimeout = 300 };
        command.Parameters.AddWithValue("@Schema", schema);
        command.Parameters.AddWithValue("@Table", table);
        command.Parameters.AddWithValue("@KeyColumn", keyColumn);
        try
        {
            await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // DISTINCT runs on the server before trimming, so " A" and "A" both arrive and
                // collapse into one entry here under the comparer.
                string key = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    keys.Add(key.Trim());
                }
            }
        }
        // A missing table or column counts as empty instead of failing the whole module.
        catch (SqlException ex) when (ex.Number is 207 or 208)
        {
            // SQL Server error 207 is an invalid column name and 208 an invalid object name, for
            // example when the table disappears between the existence check and the read. Keys
            // read before the error are kept, and any other SqlException propagates.
            Serilog.Log.Warning(ex, "Could not read destination keys from [{Schema}].[{Table}].[{Column}].", schema, table, keyColumn);
        }

        return keys;
    }

    /// <summary>Non-null Id values of one destination table.</summary>
    public async Task<HashSet<Guid>> LoadDestinationHeaderIdsAsync(string schema, string table, CancellationToken cancellationToken = default)
    {
        // Both names must be non-blank. The column name is fixed to Id.
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);

        HashSet<Guid> ids = new();
        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Same guard-then-dynamic-SQL pattern as the key loader. The query returns nothing when
        // the table or its Id column is missing.
        const string Sql =
            "IF OBJECT_ID(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), 'U') IS NULL\r\n    RETURN;\r\n\r\n" +
            "IF COL_LENGTH(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), N'Id') IS NULL\r\n    RETURN;\r\n\r\n" +
            "DECLARE @sql nvarchar(max) =\r\n" +
            "    N'SELECT [Id] FROM ' + QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table) + N' WHERE [Id] IS NOT NULL';\r\n" +
            "EXEC sp_executesql @sql;";

        await using SqlCommand command = new(Sql, connection) { CommandTimeout = 300 };
        command.Parameters.AddWithValue("@Schema", schema);
        command.Parameters.AddWithValue("@Table", table);
        try
        {
            await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // GetGuid requires Id to be a uniqueidentifier; any other column type throws here,
                // and that exception is not caught below.
                ids.Add(reader.GetGuid(0));
            }
        }
        catch (SqlException ex) when (ex.Number is 207 or 208)
        {
            Serilog.Log.Warning(ex, "Could not read destination header ids from [{Schema}].[{Table}].", schema, table);
        }

        return ids;
    }

    /// <summary>Skip set for a module: destination value keys and, when requested, ledger keys.</summary>
    public async Task<HashSet<string>> LoadSkipKeysForModuleAsync(
        MigrationModule module,
        bool includeLedgerKeys,
        CancellationToken cancellationToken = default)
    {
        // The set and the destination load share the module's comparer, so membership follows the
        // same matching rule as the keys that were gathered.
        StringComparer comparer = MigrationDestinationKeys.ComparerFor(module);
        HashSet<string> keys = new(comparer);

        // A null lookup means the module has no destination key table, and only ledger keys can
        // fill the set.
        MigrationDestinationKeys.Lookup? lookup = MigrationDestinationKeys.ForModule(module);
        if (lookup is not null)
        {
            HashSet<string> destinationKeys = await LoadDestinationSourceKeysAsync(
                lookup.Schema,
                lookup.Table,
                lookup.KeyColumn,
                comparer,
                cancellationToken).ConfigureAwait(false);
            foreach (string key in destinationKeys)
            {
                // Keys are normalized before they are merged. The logged count is taken before
                // normalization, so the set can end up smaller when two keys normalize to the same
                // value.
                keys.Add(MigrationDestinationKeys.NormalizeSourceKey(module, key));
            }

            if (destinationKeys.Count > 0)
            {
                Serilog.Log.Information(
                    "{Module}: {Count} record(s) already present in [{Schema}].[{Table}] will be skipped.",
                    module,
                    destinationKeys.Count,
                    lookup.Schema,
                    lookup.Table);
            }
        }

        if (includeLedgerKeys)
        {
            (string Schema, string Table)? header = MigrationDestinationKeys.HeaderTableFor(module);
            // LoadSkipKeysAsync may delete the module's ledger rows and cursor when the header
            // table is empty. Without a header table it returns the raw ledger keys with no probe.
            // Its result is ordinal, so the keys are re-added under the module comparer.
            IEnumerable<string> ledger = await LoadSkipKeysAsync(
                module,
                headerSchema: header?.Schema,
                headerTable: header?.Table,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (string key in ledger)
            {
                keys.Add(MigrationDestinationKeys.NormalizeSourceKey(module, key));
            }
        }

        return keys;
    }

    /// <summary>
    /// Skip membership for one batch using DB-side probes (no whole-table key sets in memory).
    /// </summary>
    public async Task<(HashSet<string> Keys, HashSet<Guid> Ids)> LoadSkipStateForBatchAsync(
        MigrationModule module,
        bool includeLedgerKeys,
        string tenantId,
        IReadOnlyCollection<string> candidateKeys,
        IReadOnlyCollection<Guid> candidateIds,
        CancellationToken cancellationToken = default)
    {
        // The result holds only those candidates that the destination or the ledger already knows,
        // never keys outside the batch.
        ArgumentNullException.ThrowIfNull(candidateKeys);
        ArgumentNullException.ThrowIfNull(candidateIds);

        StringComparer comparer = MigrationDestinationKeys.ComparerFor(module);
        HashSet<string> keys = new(comparer);
        HashSet<Guid> ids = new();

        // A batch with neither keys nor ids returns two empty sets without opening a connection.
        if (candidateKeys.Count == 0 && candidateIds.Count == 0)
        {
            return (keys, ids);
        }

        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // JSON support is checked once per call and passed to every SqlValueSet built below, so
        // each set is encoded the way this server can read it.
        bool jsonSupported = await SqlValueSet.SupportsJsonAsync(connection, cancellationToken).ConfigureAwait(false);

        if (candidateKeys.Count > 0)
        {
            MigrationDestinationKeys.Lookup? lookup = MigrationDestinationKeys.ForModule(module);
            if (lookup is not null)
            {
                // Table and column are SQL identifiers and cannot be parameters; the candidate keys go
                // through SqlValueSet.
                SqlValueSet candidates = SqlValueSet.Create("@Keys", "j", "nvarchar(200)", candidateKeys, jsonSupported);
                // Identifiers are resolved in the outer batch. The generated FROM clause and value
                // expression are embedded inside an N'...' literal, which is why they go through
                // Escape. @Keys and @TenantId reach the inner query as sp_executesql parameters.
                // The tenant and Deleted predicates are appended only when those columns exist, so
                // tables without them are still probed.
                string sql =
                    "DECLARE @qualified nvarchar(300) = QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table);\r\n" +
                    "IF OBJECT_ID(@qualified, 'U') IS NULL OR COL_LENGTH(@qualified, @KeyColumn) IS NULL\r\n    RETURN;\r\n\r\n" +
                    "DECLARE @tenantFilter nvarchar(100) =\r\n" +
                    "    CASE WHEN COL_LENGTH(@qualified, N'TenantId') IS NULL THEN N'' ELSE N' AND t.[TenantId] = @TenantId' END;\r\n" +
                    "-- The application's unique key index is filtered on \"[Deleted] IS NULL AND key <> ''\"; the\r\n" +
                    "-- probe must state the same predicates or the optimizer cannot use it and scans the table.\r\n" +
                    "DECLARE @liveFilter nvarchar(100) =\r\n" +
                    "    CASE WHEN COL_LENGTH(@qualified, N'Deleted') IS NULL THEN N'' ELSE N' AND t.[Deleted] IS NULL' END;\r\n" +
                    "DECLARE @sql nvarchar(max) =\r\n" +
                    "    N'SELECT DISTINCT CAST(t.' + QUOTENAME(@KeyColumn) + N' AS nvarchar(200)) ' +\r\n" +
                    "    N'FROM ' + @qualified + N' AS t ' +\r\n" +
                    $"    N'JOIN {Escape(candidates.FromClause)} ON t.' + QUOTENAME(@KeyColumn) + N' = {Escape(candidates.ValueExpression)} ' +\r\n" +
                    "    N'WHERE t.' + QUOTENAME(@KeyColumn) + N' IS NOT NULL AND t.' + QUOTENAME(@KeyColumn) + N' <> N''''' + @liveFilter + @tenantFilter + N';';\r\n" +
                    $"EXEC sp_executesql @sql, N'@Keys {candidates.DeclaredType}, @TenantId nvarchar(64)', @Keys = @Keys, @TenantId = @TenantId;";

                await using SqlCommand command = new(sql, connection) { CommandTimeout = 120 };
                command.Parameters.AddWithValue("@Schema", lookup.Schema);
                command.Parameters.AddWithValue("@Table", lookup.Table);
                command.Parameters.AddWithValue("@KeyColumn", lookup.KeyColumn);
                command.Parameters.Add(candidates.Parameter);
                // A null tenant is sent as an empty string. On tables that have a TenantId column,
                // rows then match only where the stored TenantId equals it.
                command.Parameters.Add("@TenantId", SqlDbType.NVarChar, 64).Value = tenantId ?? string.Empty;
                try
                {
                    await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The cast can yield NULL, so such rows are skipped rather than read with
                        // GetString.
                        if (!reader.IsDBNull(0))
                        {
                            keys.Add(MigrationDestinationKeys.NormalizeSourceKey(module, reader.GetString(0)));
                        }
                    }
                }
                catch (SqlException ex) when (ex.Number is 207 or 208)
                {
                    // As with the whole-table loaders, a missing table or column only logs, and
                    // any keys found before the error remain in the set.
                    Serilog.Log.Warning(ex, "Could not probe destination keys in [{Schema}].[{Table}].", lookup.Schema, lookup.Table);
                }
            }

            // Ledger Migrated keys count only while the header table still holds rows; an emptied
            // header table clears the module's ledger and cursor instead.
            if (includeLedgerKeys && candidateKeys.Count > 0)
            {
                (string Schema, string Table)? header = MigrationDestinationKeys.HeaderTableFor(module);
                // A module with no header table counts as having rows, so its ledger is queried
                // and never cleared. The probe reuses this open connection.
                bool headerHasRows = header is null
                    || await HeaderHasRowsAsync(connection, header.Value.Schema, header.Value.Table, cancellationToken).ConfigureAwait(false);

                // Unlike LoadSkipKeysAsync, the warning and the cursor reset happen only when rows
                // were actually deleted. After a clear, no ledger keys are added for this batch.
                if (!headerHasRows)
                {
                    const string ClearSql =
                        "DELETE FROM Migration.MigrationRecords WHERE Module = @Module AND Status = 'Migrated';";
                    await using SqlCommand clear = new(ClearSql, connection) { CommandTimeout = 300 };
                    clear.Parameters.AddWithValue("@Module", module.ToString());
                    int cleared = await clear.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    if (cleared > 0)
                    {
                        Serilog.Log.Warning(
                            "{Module}: cleared {Count} orphan ledger key(s) because the header table is empty; the batch will write again.",
                            module,
                            cleared);
                        // ResetCursorsAsync opens its own second connection while this one stays
                        // open.
                        await ResetCursorsAsync(new[] { module }, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    // The ledger table is fixed, so this query needs no dynamic SQL and the
                    // generated fragments are interpolated directly without Escape. The join
                    // compares under the column's collation, and the matches are then normalized
                    // with the module rule.
                    SqlValueSet ledgerKeys = SqlValueSet.Create("@Keys", "j", "nvarchar(200)", candidateKeys, jsonSupported);
                    string ledgerSql =
                        "SELECT DISTINCT r.SourceKey\r\n" +
                        "FROM   Migration.MigrationRecords AS r\r\n" +
                        $"JOIN   {ledgerKeys.FromClause} ON r.SourceKey = {ledgerKeys.ValueExpression}\r\n" +
                        "WHERE  r.Module = @Module AND r.Status = 'Migrated';";
                    await using SqlCommand command = new(ledgerSql, connection) { CommandTimeout = 120 };
                    command.Parameters.AddWithValue("@Module", module.ToString());
                    command.Parameters.Add(ledgerKeys.Parameter);

                    await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        keys.Add(MigrationDestinationKeys.NormalizeSourceKey(module, reader.GetString(0)));
                    }
                }
            }
        }

        // Ids are checked only against the module's header table. Unlike the key probe, this has
        // no tenant or Deleted filter.
        if (candidateIds.Count > 0)
        {
            (string Schema, string Table)? header = MigrationDestinationKeys.HeaderTableFor(module);
            if (header is not null)
            {
                string headerSchema = header.Value.Schema;
                string headerTable = header.Value.Table;
                // Ids are sent in "D" format, 32 hex digits in hyphenated groups, and declared as
                // uniqueidentifier, so the join compares GUID values rather than text.
                SqlValueSet idSet = SqlValueSet.Create(
                    "@Ids",
                    "j",
                    "uniqueidentifier",
                    candidateIds.Select(static id => id.ToString("D")),
                    jsonSupported);
                string sql =
                    "DECLARE @qualified nvarchar(300) = QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table);\r\n" +
                    "IF OBJECT_ID(@qualified, 'U') IS NULL OR COL_LENGTH(@qualified, N'Id') IS NULL\r\n    RETURN;\r\n\r\n" +
                    "DECLARE @sql nvarchar(max) =\r\n" +
                    "    N'SELECT t.[Id] FROM ' + @qualified + N' AS t ' +\r\n" +
                    $"    N'JOIN {Escape(idSet.FromClause)} ON t.[Id] = {Escape(idSet.ValueExpression)};';\r\n" +
                    $"EXEC sp_executesql @sql, N'@Ids {idSet.DeclaredType}', @Ids = @Ids;";

                await using SqlCommand command = new(sql, connection) { CommandTimeout = 120 };
                command.Parameters.AddWithValue("@Schema", headerSchema);
                command.Parameters.AddWithValue("@Table", headerTable);
                command.Parameters.Add(idSet.Parameter);
                try
                {
                    await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Only ids that exist in the header table come back, so the returned set
                        // is a subset of candidateIds.
                        ids.Add(reader.GetGuid(0));
                    }
                }
                catch (SqlException ex) when (ex.Number is 207 or 208)
                {
                    Serilog.Log.Warning(ex, "Could not probe header ids in [{Schema}].[{Table}].", headerSchema, headerTable);
                }
            }
        }

        return (keys, ids);
    }

    /// <summary>
    /// Doubles single quotes so a fragment survives being placed inside an N'...' literal; O'x
    /// becomes O''x.
    /// </summary>
    private static string Escape(string sqlFragment) => sqlFragment.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Runs on the caller's open connection. Only index_id 0 (heap) or 1 (clustered index) is
    /// counted, so a table's nonclustered index partitions are not counted. A missing table yields
    /// false.
    /// </summary>
    private static async Task<bool> HeaderHasRowsAsync(
        SqlConnection connection,
        string schema,
        string table,
        CancellationToken cancellationToken)
    {
        const string Sql =
            "DECLARE @id int = OBJECT_ID(QUOTENAME(@Schema) + N'.' + QUOTENAME(@Table), 'U');\r\n" +
            "SELECT CASE\r\n" +
            "         WHEN @id IS NULL THEN 0\r\n" +
            "         WHEN EXISTS (SELECT 1 FROM sys.partitions AS p WHERE p.object_id = @id AND p.index_id IN (0, 1) AND p.rows > 0) THEN 1\r\n" +
            "         ELSE 0\r\n" +
            "       END;";

        await using SqlCommand probe = new(Sql, connection);
        probe.Parameters.AddWithValue("@Schema", schema);
        probe.Parameters.AddWithValue("@Table", table);
        object? scalar = await probe.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(scalar, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Forgets previous migration bookkeeping for the selected modules: their Migrated ledger rows and
    /// their resume cursors. Value rows already in the destination are <i>not</i> deleted. Returns the
    /// number of ledger rows removed.
    /// </summary>
    public async Task<int> ClearMigratedKeysAsync(IEnumerable<MigrationModule> modules, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // Duplicate modules are removed, and an empty selection returns 0 without connecting.
        List<MigrationModule> selected = modules.Distinct().ToList();
        if (selected.Count == 0)
        {
            return 0;
        }

        await using SqlConnection connection = new(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Each module gets its own DELETE on the shared connection, and the returned row counts
        // are summed, for example 5 and 3 give 8.
        int total = 0;
        foreach (MigrationModule module in selected)
        {
            const string Sql =
                "DELETE FROM Migration.MigrationRecords\r\n" +
                "WHERE  Module = @Module AND Status = 'Migrated';";
            await using SqlCommand command = new(Sql, connection);
            command.Parameters.AddWithValue("@Module", module.ToString());
            total += await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The resume cursor names where the previous lineage stopped; after forgetting that lineage it
        // would skip source rows the re-run still owes.
        await ResetCursorsAsync(selected, cancellationToken).ConfigureAwait(false);

        // The total counts ledger rows only; cursor rows removed by the reset are not included.
        return total;
    }

    /// <summary>
    /// Appends ledger entries through a <see cref="SqlBulkCopy"/> inside the caller's transaction.
    /// </summary>
    public static async Task AppendAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        Guid runId,
        IReadOnlyCollection<LedgerEntry> entries,
        CancellationToken cancellationToken)
    {
        // A null collection throws. An empty one returns before the connection or transaction is
        // used.
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
        {
            return;
        }

        using DataTable table = new("MigrationRecords") { Locale = CultureInfo.InvariantCulture };
        // Column names match Migration.MigrationRecords. Id and RecordedAt are neither added nor
        // mapped, so the server supplies them.
        table.Columns.Add("RunId", typeof(Guid));
        table.Columns.Add("Module", typeof(string));
        table.Columns.Add("SourceTable", typeof(string));
        table.Columns.Add("SourceKey", typeof(string));
        table.Columns.Add("TargetId", typeof(Guid));
        table.Columns.Add("Status", typeof(string));
        table.Columns.Add("Message", typeof(string));

        // Text values are cut to the column widths of 128, 200 and 1000, so a 1200-character
        // message keeps its first 1000 characters. Status is stored by enum name, and the skip
        // queries match the text 'Migrated'.
        foreach (LedgerEntry entry in entries)
        {
            DataRow row = table.NewRow();
            row["RunId"] = runId;
            row["Module"] = entry.Module.ToString();
            row["SourceTable"] = Clamp(entry.SourceTable, 128);
            row["SourceKey"] = Clamp(entry.SourceKey, 200);
            // A missing TargetId becomes DBNull because a DataRow cannot hold a C# null in a Guid
            // column.
            row["TargetId"] = entry.TargetId.HasValue ? entry.TargetId.Value : DBNull.Value;
            row["Status"] = entry.Status.ToString();
            row["Message"] = entry.Message is null ? DBNull.Value : Clamp(entry.Message, 1000);
            table.Rows.Add(row);
        }

        using SqlBulkCopy bulk = new(connection, SqlBulkCopyOptions.Default, transaction)
        {
            DestinationTableName = "Migration.MigrationRecords",
            BulkCopyTimeout = 120
        };
        // Mapping by name means the DataTable's column order need not match the destination
        // table's column order.
        foreach (DataColumn column in table.Columns)
        {
            bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
        }

        // The rows join the caller's transaction, so a rollback removes them together with the
        // caller's other writes. The connection must be open and the transaction must belong to
        // it.
        await bulk.WriteToServerAsync(table, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the first maxLength characters; a 250-character key clamped to 200 keeps characters 0
    /// through 199, and shorter values are returned unchanged.
    /// </summary>
    private static string Clamp(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];
}
