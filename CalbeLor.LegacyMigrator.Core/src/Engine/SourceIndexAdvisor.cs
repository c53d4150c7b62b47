using CalbeLor.LegacyMigrator.Core.Configuration;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Finds the indexes the migration wants on the legacy source database, and optionally
/// creates them.
/// </summary>
/// <remarks>
/// <para>
/// Without an index on the keys the extraction probes, each page scans the source table's
/// clustered index, and the migration slows down as it progresses.
/// </para>
/// <para>
/// When creating an index is not possible, <see cref="Script"/> produces the statements to
/// hand over.
/// </para>
/// </remarks>
public static class SourceIndexAdvisor
{
    /// <summary>Tables at or below this row count get no recommendation.</summary>
    public const long MinRowsToRecommend = 50_000;

    /// <summary>
    /// Every index the extraction wants, per module, as <c>(table, column)</c> pairs.
    /// </summary>
    private static readonly RecommendedIndex[] All =
    [
        new(MigrationModule.Receipts, "SysRcp", "receiptNumber"),
        new(MigrationModule.Receipts, "SysRcpTrn", "SysRcpID"),
        new(MigrationModule.Receipts, "SysRcpTax", "SysRcpID"),
        new(MigrationModule.Receipts, "SysRcpTrnTax", "SysRcpTrnID"),
        new(MigrationModule.Receipts, "SysRcpErrors", "receiptNumber"),

        new(MigrationModule.SentInvoices, "SysDoc", "internalID"),
        new(MigrationModule.SentInvoices, "SysDoc", "uuid"),
        new(MigrationModule.SentInvoices, "SysDocTrn", "internalID"),
        new(MigrationModule.SentInvoices, "SysDocTax", "internalCode"),
        new(MigrationModule.SentInvoices, "SysDocTrnTax", "internalid"),
        new(MigrationModule.SentInvoices, "SysDocErrors", "internalID"),
        new(MigrationModule.SentInvoices, "SysDocErrors", "uuid"),

        new(MigrationModule.ReceivedInvoices, "SysDocPur", "internalId"),
        new(MigrationModule.ReceivedInvoices, "SysDocPurTrn", "internalID"),
        new(MigrationModule.ReceivedInvoices, "SysDocPurTax", "internalID"),
        new(MigrationModule.ReceivedInvoices, "SysDocPurTrnTax", "internalid"),
        new(MigrationModule.ReceivedInvoices, "SysDocPurErrors", "internalID"),
    ];

    /// <summary>The recommendations relevant to <paramref name="modules"/>.</summary>
    public static IReadOnlyList<RecommendedIndex> For(IEnumerable<MigrationModule> modules)
    {
        // Duplicate modules collapse. An empty sequence yields no recommendations.
        var wanted = modules.ToHashSet();
        return All.Where(i => wanted.Contains(i.Module)).ToList();
    }

    /// <summary>
    /// The subset of <paramref name="modules"/>' recommendations that are absent and large
    /// enough to matter.
    /// </summary>
    public static async Task<IReadOnlyList<RecommendedIndex>> FindMissingAsync(
        string sourceConnectionString,
        IEnumerable<MigrationModule> modules,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceConnectionString);

        var missing = new List<RecommendedIndex>();
        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(sourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // One small probe per recommendation, all on this single open connection.
        foreach (var index in For(modules))
        {
            // Returns -1 when the dbo table or column does not exist, or when the column is
            // already the first key column of some index, because a leading column already allows
            // seeks. Otherwise it returns the row count from the heap or clustered index only
            // (index_id 0 or 1), so each row is counted once rather than once per nonclustered
            // index.
            await using var command = new Microsoft.Data.SqlClient.SqlCommand(
                """
                DECLARE @t nvarchar(300) = N'[dbo].[' + @Table + N']';
                DECLARE @id int = OBJECT_ID(@t, 'U');
                SELECT CASE
                         WHEN @id IS NULL OR COL_LENGTH(@t, @Column) IS NULL THEN CAST(-1 AS bigint)
                         WHEN EXISTS (SELECT 1
                                      FROM   sys.index_columns AS ic
                                      WHERE  ic.object_id = @id
                                        AND  ic.key_ordinal = 1
                                        AND  ic.column_id = COLUMNPROPERTY(@id, @Column, 'ColumnId')) THEN CAST(-1 AS bigint)
                         ELSE ISNULL((SELECT SUM(p.rows) FROM sys.partitions AS p WHERE p.object_id = @id AND p.index_id IN (0, 1)), 0)
                       END;
                """, connection) { CommandTimeout = 30 };

            // Table and column names go in as parameters rather than being spliced into the query
            // text.
            command.Parameters.Add("@Table", System.Data.SqlDbType.NVarChar, 128).Value = index.Table;
            command.Parameters.Add("@Column", System.Data.SqlDbType.NVarChar, 128).Value = index.Column;

            var rows = Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                System.Globalization.CultureInfo.InvariantCulture);

            // -1 = table or column missing, or already leading an index
            if (rows > MinRowsToRecommend)
            {
                missing.Add(index);
            }
        }

        return missing;
    }

    /// <summary>
    /// Creates each index on the legacy database, skipping any that exist.
    /// Returns how many were created; per-index failures are logged and do not stop the rest.
    /// </summary>
    public static async Task<(int Created, List<RecommendedIndex> Failed)> CreateAsync(
        string sourceConnectionString,
        IReadOnlyList<RecommendedIndex> indexes,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceConnectionString);
        ArgumentNullException.ThrowIfNull(indexes);

        var created = 0;
        var failed = new List<RecommendedIndex>();
        // An empty list returns (0, empty) without opening a connection.
        if (indexes.Count == 0)
        {
            return (created, failed);
        }

        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(sourceConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        foreach (var index in indexes)
        {
            // Cancellation is checked between indexes. A create already running is cancelled
            // through the token passed to ExecuteNonQueryAsync.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Invoke($"Indexing {index.Table}({index.Column}) on the legacy database");
            var started = DateTimeOffset.UtcNow;

            try
            {
                // Matches by name on the same table, so a repeat run skips an index this tool
                // already made; only a create returns a row.
                var sql =
                    "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = @Name AND object_id = OBJECT_ID(@Object)) BEGIN " +
                    index.CreateSql + " SELECT 1; END";

                // A timeout of 0 means no limit.
                await using var command = new Microsoft.Data.SqlClient.SqlCommand(sql, connection)
                {
                    CommandTimeout = 0, // large tables
                };
                command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 128).Value = index.Name;
                // Bracketed with the same "]" doubling that Quote uses, so OBJECT_ID resolves the
                // same table that CreateSql targets.
                command.Parameters.Add("@Object", System.Data.SqlDbType.NVarChar, 300).Value =
                    "[dbo].[" + index.Table.Replace("]", "]]") + "]";
                if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null) continue;
                created++;
                Serilog.Log.Information(
                    "Created {Index} on the legacy database in {Elapsed:mm\\:ss}; {Module} extraction now seeks instead of scanning.",
                    index.Name, DateTimeOffset.UtcNow - started, index.Module);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex)
            {
                failed.Add(index);
                Serilog.Log.Warning(
                    "Could not create {Index} on the legacy database ({Error}). Extraction of {Module} will scan {Table} for every page; ask the database owner to run: {Sql}",
                    index.Name, ex.Message.Split('\n')[0].Trim(), index.Module, index.Table, index.CreateSql);
            }
        }

        return (created, failed);
    }

    /// <summary>A ready-to-run script for when creation is not possible from here.</summary>
    public static string Script(IEnumerable<RecommendedIndex> indexes) =>
        string.Join(Environment.NewLine, indexes.Select(i => i.CreateSql));

    /// <summary>One index the extraction wants.</summary>
    public sealed record RecommendedIndex(MigrationModule Module, string Table, string Column)
    {
        /// <summary>The index name the migration uses, so a repeat run finds it.</summary>
        public string Name => "IX_CalbeLor_" + Table + "_" + Column;

        /// <summary>A single-column nonclustered index.</summary>
        public string CreateSql => $"CREATE NONCLUSTERED INDEX {Quote(Name)} ON [dbo].{Quote(Table)} ({Quote(Column)});";

        /// <summary>
        /// "a]b" becomes "[a]]b]".
        /// </summary>
        private static string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
    }
}
