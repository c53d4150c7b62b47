/*
 * Turns a list of runtime strings into a row source that T-SQL can join or select from, with the
 * values carried by one parameter. CreateAsync asks SupportsJsonAsync whether the database
 * understands OPENJSON, then Create builds either a JSON or an XML form. The caller puts
 * FromClause in the query's FROM, reads each value through ValueExpression and adds Parameter to
 * the command. The probe result is cached per connection string in shared static state until
 * ResetCache.
 */
using System.Collections.Concurrent;
using System.Security;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Builds a T-SQL value set from runtime strings without dynamic SQL.
/// </summary>
public sealed class SqlValueSet
{
    /// <summary>
    /// Cached compatibility-level probe results, per connection string.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> JsonSupportByDatabase = new(StringComparer.OrdinalIgnoreCase);

    private SqlValueSet(string declaredType, string fromClause, string valueExpression, SqlParameter parameter)
    {
        DeclaredType = declaredType;
        FromClause = fromClause;
        ValueExpression = valueExpression;
        Parameter = parameter;
    }

    public string DeclaredType { get; }

    public string FromClause { get; }

    public string ValueExpression { get; }

    /// <summary>The parameter carrying the value set.</summary>
    public SqlParameter Parameter { get; }

    public static async Task<SqlValueSet> CreateAsync(
        SqlConnection connection,
        string parameterName,
        string alias,
        string sqlType,
        IEnumerable<string> values,
        CancellationToken cancellationToken)
    {
        // The probe runs a query, so the connection must already be open unless a result for this
        // connection string is cached.
        var jsonSupported = await SupportsJsonAsync(connection, cancellationToken).ConfigureAwait(false);
        return Create(parameterName, alias, sqlType, values, jsonSupported);
    }

    /// <summary>
    /// Uses one nvarchar(max) JSON parameter where supported (compatibility level 130+),
    /// otherwise an XML parameter.
    /// </summary>
    public static SqlValueSet Create(
        string parameterName,
        string alias,
        string sqlType,
        IEnumerable<string> values,
        bool jsonSupported)
    {
        if (jsonSupported)
        {
            var json = JsonSerializer.Serialize(values);
            var parameter = new SqlParameter(parameterName, System.Data.SqlDbType.NVarChar, -1) { Value = json };
            // The parameter name, alias and sqlType are written into the SQL text, so they must be
            // fixed identifiers; only the values travel in the parameter. For example, ["A1","B2"]
            // gives two rows, each cast to sqlType through the '$' path.
            return new SqlValueSet(
                "nvarchar(max)",
                $"OPENJSON({parameterName}) WITH ([v] {sqlType} '$') AS {alias}",
                alias + ".[v]",
                parameter);
        }

        var xml = new StringBuilder("<s>");
        foreach (var value in values)
        {
            // Escaping turns characters such as < and & into entities, so each value stays text
            // inside its r element.
            xml.Append("<r>").Append(SecurityElement.Escape(value)).Append("</r>");
        }

        xml.Append("</s>");
        var xmlParameter = new SqlParameter(parameterName, System.Data.SqlDbType.Xml) { Value = xml.ToString() };
        return new SqlValueSet(
            "xml",
            parameterName + ".nodes('/s/r') AS " + alias + "(x)",
            alias + ".x.value('.', '" + sqlType + "')",
            xmlParameter);
    }

    public static async Task<bool> SupportsJsonAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        var key = connection.ConnectionString;
        if (JsonSupportByDatabase.TryGetValue(key, out var cached))
        {
            return cached;
        }

        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT compatibility_level FROM sys.databases WHERE database_id = DB_ID();";
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // compatibility_level arrives as tinyint (byte): 120 selects XML and 130 selects JSON. A
        // null or any other type falls through to true.
        var supported = result switch
        {
            byte level => level >= 130,
            short level => level >= 130,
            int level => level >= 130,
            _ => true,
        };

        // Concurrent first probes may both query and both write; for the same database they store
        // the same answer.
        JsonSupportByDatabase[key] = supported;
        return supported;
    }

    /// <summary>Clears the cached compatibility probe.</summary>
    public static void ResetCache() => JsonSupportByDatabase.Clear();
}
