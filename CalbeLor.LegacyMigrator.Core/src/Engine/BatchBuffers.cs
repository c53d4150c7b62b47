using System.Data;
using System.Globalization;
using CalbeLor.LegacyMigrator.Core.Configuration;
using CalbeLor.LegacyMigrator.Core.Schema;
using CalbeLor.LegacyMigrator.Core.Validation;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// The target rows of one batch, one buffer per target table. Tables are written in registration order, so
/// parents must be registered before their children.
/// </summary>
public sealed class BatchBuffers
{
    private readonly Dictionary<string, TableBuffer> _byKey = new(StringComparer.Ordinal);
    private readonly List<TableBuffer> _ordered = [];

    public void Register(string key, TableSchema table, IssueCollector issues, MigrationModule module)
    {
        var buffer = new TableBuffer(table, issues, module);
        _byKey.Add(key, buffer);
        _ordered.Add(buffer);
    }

    public TableBuffer this[string key] => _byKey[key];

    /// <summary>The row count of every table, to roll a rejected document back to.</summary>
    internal int[] Mark() => _ordered.Select(t => t.Rows.Rows.Count).ToArray();

    /// <summary>The rows buffered since <paramref name="mark"/>, in table order.</summary>
    internal IEnumerable<DataRow> RowsSince(int[] mark) =>
        _ordered.SelectMany((t, i) => t.Rows.Rows.Cast<DataRow>().Skip(mark[i])).ToList();

    internal void RollbackTo(int[] mark)
    {
        for (var i = 0; i < mark.Length; i++) _ordered[i].Truncate(mark[i]);
    }

    /// <summary>Bulk-copies every table inside the caller's transaction.</summary>
    internal async Task WriteAsync(SqlConnection connection, SqlTransaction transaction, bool tableLock, CancellationToken cancellationToken)
    {
        foreach (var table in _ordered)
            await table.WriteAsync(connection, transaction, tableLock, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Rows for one target table. Columns the table does not have are ignored; strings longer than their column are
/// cut to fit and reported under <see cref="MigrationIssue.Rules.Truncated"/>. Only columns set at least once are
/// written, so the others keep their database defaults.
/// </summary>
public sealed class TableBuffer
{
    private static readonly string[] AuditUserColumns = ["CreatedBy", "LastModifiedBy"];
    private static readonly string[] AuditTimeColumns = ["Created", "CreatedAt", "LastModified", "UpdatedAt"];

    private readonly TableSchema _schema;
    private readonly IssueCollector _issues;
    private readonly MigrationModule _module;
    private readonly HashSet<string> _written = new(StringComparer.OrdinalIgnoreCase);
    private DataRow? _row;
    private string _sourceTable = string.Empty;
    private string _sourceKey = string.Empty;

    internal TableBuffer(TableSchema schema, IssueCollector issues, MigrationModule module)
    {
        _schema = schema;
        _issues = issues;
        _module = module;
        Rows = new DataTable(schema.Table) { Locale = CultureInfo.InvariantCulture };
        // rowversion columns cannot be written.
        foreach (var column in schema.Columns.Where(c => !c.TypeName.Equals("timestamp", StringComparison.OrdinalIgnoreCase)))
            Rows.Columns.Add(column.Name, ClrType(column.TypeName));
    }

    internal DataTable Rows { get; }

    public void BeginRow(string sourceTable, string sourceKey)
    {
        _row = Rows.NewRow();
        _sourceTable = sourceTable;
        _sourceKey = sourceKey;
    }

    public void SetGuid(string column, Guid? value) => Set(column, value);

    public void SetString(string column, string? value)
    {
        if (value is not null && _schema.Find(column) is { } schemaColumn && MaxChars(schemaColumn) is int max && value.Length > max)
        {
            _issues.Add(new MigrationIssue(_module, _sourceTable, _sourceKey, column, MigrationIssue.Rules.Truncated,
                $"{_schema.Schema}.{_schema.Table}.{schemaColumn.Name} holds {max} characters; the value had {value.Length} and was cut.",
                IssueSeverity.Warning));
            value = value[..max];
        }

        Set(column, value);
    }

    public void SetDate(string column, DateTimeOffset? value) => Set(column, value);
    public void SetDecimal(string column, decimal? value) => Set(column, value);
    public void SetBool(string column, bool? value) => Set(column, value);
    public void SetInt(string column, int? value) => Set(column, value);
    public void SetBytes(string column, byte[]? value) => Set(column, value);

    /// <summary>Fills the tenant and audit columns the table has.</summary>
    public void StampAudit(string tenantId, Guid userId, DateTimeOffset timestamp)
    {
        Set("TenantId", tenantId);
        foreach (var column in AuditUserColumns) Set(column, userId);
        foreach (var column in AuditTimeColumns) Set(column, timestamp);
    }

    public void FinishRow()
    {
        Rows.Rows.Add(_row ?? throw new InvalidOperationException("FinishRow without BeginRow."));
        _row = null;
    }

    internal void Truncate(int count)
    {
        _row = null;
        while (Rows.Rows.Count > count) Rows.Rows.RemoveAt(Rows.Rows.Count - 1);
    }

    internal async Task WriteAsync(SqlConnection connection, SqlTransaction transaction, bool tableLock, CancellationToken cancellationToken)
    {
        if (Rows.Rows.Count == 0) return;
        using var bulk = new SqlBulkCopy(connection, tableLock ? SqlBulkCopyOptions.TableLock : SqlBulkCopyOptions.Default, transaction)
        {
            DestinationTableName = Quote(_schema.Schema) + "." + Quote(_schema.Table),
            BulkCopyTimeout = 0,
        };
        foreach (var column in _written) bulk.ColumnMappings.Add(column, column);
        await bulk.WriteToServerAsync(Rows, cancellationToken).ConfigureAwait(false);
    }

    private void Set(string column, object? value)
    {
        var row = _row ?? throw new InvalidOperationException("Set before BeginRow.");
        if (Rows.Columns[column] is not { } target) return;
        _written.Add(target.ColumnName);
        row[target] = value switch
        {
            null => DBNull.Value,
            _ when target.DataType.IsInstanceOfType(value) => value,
            DateTimeOffset date when target.DataType == typeof(DateTime) => date.UtcDateTime,
            _ when target.DataType == typeof(string) => Convert.ToString(value, CultureInfo.InvariantCulture)!,
            string text when target.DataType == typeof(Guid) => Guid.Parse(text),
            _ => Convert.ChangeType(value, target.DataType, CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Character capacity from <c>sys.columns.max_length</c> (bytes; -1 for max).</summary>
    private static int? MaxChars(ColumnSchema column) => column.MaxLength <= 0 ? null : column.TypeName.ToLowerInvariant() switch
    {
        "nvarchar" or "nchar" => column.MaxLength / 2,
        "varchar" or "char" => column.MaxLength,
        _ => null,
    };

    private static Type ClrType(string sqlType) => sqlType.ToLowerInvariant() switch
    {
        "uniqueidentifier" => typeof(Guid),
        "bit" => typeof(bool),
        "tinyint" => typeof(byte),
        "smallint" => typeof(short),
        "int" => typeof(int),
        "bigint" => typeof(long),
        "decimal" or "numeric" or "money" or "smallmoney" => typeof(decimal),
        "float" => typeof(double),
        "real" => typeof(float),
        "datetimeoffset" => typeof(DateTimeOffset),
        "date" or "datetime" or "datetime2" or "smalldatetime" => typeof(DateTime),
        "time" => typeof(TimeSpan),
        "binary" or "varbinary" or "image" => typeof(byte[]),
        _ => typeof(string),
    };

    private static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
}
