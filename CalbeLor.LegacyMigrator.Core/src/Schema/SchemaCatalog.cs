/*
 * Holds introspected column metadata per table and the tables of one database, both looked up by
 * name ignoring case. SchemaCatalog finds a table by joining schema and table with a dot;
 * TableSchema then answers column questions.
 */
namespace CalbeLor.LegacyMigrator.Core.Schema;

/// <summary>One column as introspected from <c>sys.columns</c>.</summary>
public sealed record ColumnSchema(
    string Name, string TypeName, short MaxLength, byte Precision, byte Scale, bool IsNullable, int OrdinalPosition);

/// <summary>A table's columns, looked up by name without regard to case.</summary>
public sealed class TableSchema
{
    private readonly Dictionary<string, ColumnSchema> _byName;

    public TableSchema(string schema, string table, List<ColumnSchema> columns)
    {
        Schema = schema;
        Table = table;
        // Sorting by ordinal position keeps Columns in the table's own column order.
        Columns = columns.OrderBy(c => c.OrdinalPosition).ToList();
        // ToDictionary throws if two column names differ only by case.
        _byName = Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
    }

    public string Schema { get; }
    public string Table { get; }
    public IReadOnlyList<ColumnSchema> Columns { get; }

    public bool Has(string column) => _byName.ContainsKey(column);

    public ColumnSchema? Find(string column) => _byName.GetValueOrDefault(column);
}

/// <summary>The introspected tables of one database, keyed "schema.table" without regard to case.</summary>
public sealed class SchemaCatalog(Dictionary<string, TableSchema> tables)
{
    /// <summary>
    /// Copying into a new dictionary imposes case-insensitive keys whatever comparer the caller's
    /// dictionary used.
    /// </summary>
    private readonly Dictionary<string, TableSchema> _tables = new(tables, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example, ("dbo", "Items") finds a table stored under "DBO.items"; a miss gives null,
    /// while Require throws.
    /// </summary>
    public TableSchema? Find(string schema, string table) => _tables.GetValueOrDefault(schema + "." + table);

    public TableSchema Require(string schema, string table) =>
        Find(schema, table) ?? throw new InvalidOperationException($"Table {schema}.{table} was not found in the database schema.");
}
