/*
 * Reads the live table layout of a SQL Server database for a chosen set of schemas and returns it
 * as a SchemaCatalog. One query joins the sys catalog views, passing the schema names as a single
 * comma-joined parameter and skipping computed columns. Rows come back sorted by schema, table and
 * column id and are grouped under a case-insensitive "schema.table" key, which then yields one
 * TableSchema per table. The target and legacy entry points only choose which schema list to pass.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Schema;

/// <summary>
/// Discovers a live SQL Server database's real schema (tables, columns, and types) straight from the
/// catalog.
/// </summary>
public static class SchemaIntrospector
{
    /// <summary>The target-side schemas this migrator manages.</summary>
    public static readonly string[] TargetSchemas =
    [
        "EInvoices", "EReceipts", "EReceivedInvoices", "SKitsConfigs",
    ];

    /// <summary>Reads the whole <c>sys.schemas</c>/<c>sys.tables</c>/<c>sys.columns</c> join for
    /// <paramref name="schemas"/> over a single connection.</summary>
    public static async Task<SchemaCatalog> IntrospectAsync(string connectionString, IReadOnlyCollection<string> schemas, CancellationToken cancellationToken = default)
    {
        // A null list throws before any connection is opened.
        ArgumentNullException.ThrowIfNull(schemas);
        await using SqlConnection connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
SELECT  s.name                AS SchemaName,
        t.name                AS TableName,
        c.name                AS ColumnName,
        ty.name               AS TypeName,
        c.max_length          AS MaxLength,
        c.precision           AS Precision,
        c.scale               AS Scale,
        c.is_nullable         AS IsNullable,
        c.column_id           AS Ordinal
FROM    sys.tables  AS t
JOIN    sys.schemas AS s  ON s.schema_id = t.schema_id
JOIN    sys.columns AS c  ON c.object_id = t.object_id
JOIN    sys.types   AS ty ON ty.user_type_id = c.user_type_id
WHERE   s.name IN (SELECT value FROM STRING_SPLIT(@schemas, ','))
  AND   c.is_computed = 0
ORDER BY s.name, t.name, c.column_id;
""";
        await using SqlCommand command = new SqlCommand(sql, connection);
        // STRING_SPLIT breaks this back into names on the server, so ["EInvoices","EReceipts"]
        // becomes "EInvoices,EReceipts". A schema name that itself held a comma would be split
        // into two names.
        command.Parameters.Add("@schemas", SqlDbType.NVarChar, 4000).Value = string.Join(',', schemas);
        Dictionary<string, List<ColumnSchema>> grouped = new Dictionary<string, List<ColumnSchema>>(StringComparer.OrdinalIgnoreCase);
        // Keeps the schema and table names with the casing of the first row seen for each key,
        // because the grouping key ignores case.
        Dictionary<string, (string Schema, string Table)> identities = new Dictionary<string, (string Schema, string Table)>(StringComparer.OrdinalIgnoreCase);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string schemaName = reader.GetString(0);
            string tableName = reader.GetString(1);
            string key = schemaName + "." + tableName;
            // The ORDER BY keeps each table's rows together and in column_id order, so every list
            // fills up already sorted.
            if (!grouped.TryGetValue(key, out List<ColumnSchema>? columns))
            {
                columns = new List<ColumnSchema>();
                grouped[key] = columns;
                identities[key] = (schemaName, tableName);
            }

            // The getters follow the SELECT order and the catalog types: max_length is smallint
            // (-1 for max types), precision and scale are tinyint, and column_id is int.
            columns.Add(new ColumnSchema(
                Name: reader.GetString(2),
                TypeName: reader.GetString(3),
                MaxLength: reader.GetInt16(4),
                Precision: reader.GetByte(5),
                Scale: reader.GetByte(6),
                IsNullable: reader.GetBoolean(7),
                OrdinalPosition: reader.GetInt32(8)));
        }

        // A query that matches no rows gives an empty catalog, not an error.
        Dictionary<string, TableSchema> tables = grouped.ToDictionary(
            kvp => kvp.Key,
            kvp =>
            {
                (string schema, string table) = identities[kvp.Key];
                return new TableSchema(schema, table, kvp.Value);
            },
            StringComparer.OrdinalIgnoreCase);
        return new SchemaCatalog(tables);
    }

    /// <summary>Introspects the four target-side schemas this migrator manages.</summary>
    public static Task<SchemaCatalog> IntrospectTargetAsync(string connectionString, CancellationToken cancellationToken = default)
        => IntrospectAsync(connectionString, TargetSchemas, cancellationToken);

    /// <summary>Introspects the single legacy schema (<c>dbo</c>) in the source database.</summary>
    public static Task<SchemaCatalog> IntrospectLegacyAsync(string connectionString, CancellationToken cancellationToken = default)
        => IntrospectAsync(connectionString, new[] { "dbo" }, cancellationToken);
}
