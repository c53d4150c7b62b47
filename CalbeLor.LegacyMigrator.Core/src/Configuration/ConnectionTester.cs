/*
 * Checks that a SQL Server connection string opens and points at the expected kind of database: a
 * legacy source must hold six signature tables, a target must hold four schemas, and the registry
 * must answer a row count of Tenant.Tenants. Each public test opens its own connection, times
 * itself with a stopwatch, and returns a ConnectionTestResult instead of throwing for
 * SqlException, InvalidOperationException or ArgumentException; exceptions of other types are not
 * caught here. The table and schema checks share QueryStringSetAsync, which sends the expected
 * names as one comma-separated parameter and returns the names the server actually found.
 */
using CalbeLor.LegacyMigrator.Core.Security;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>
/// Lightweight connectivity checks that verify a database is the expected
/// one, not merely reachable - so a typo'd connection string fails fast with
/// a clear message instead of silently migrating the wrong database.
/// </summary>
public static class ConnectionTester
{
    /// <summary>
    /// These names are joined with commas and split again by STRING_SPLIT on the server, so none of
    /// them may contain a comma.
    /// </summary>
    private static readonly string[] RequiredLegacyTables =
        ["SysDoc", "SysDocTrn", "SysDocTax", "SysDocTrnTax", "ItmTbl", "SystemItems"];

    private static readonly string[] RequiredTargetSchemas =
        ["EInvoices", "EReceipts", "EReceivedInvoices", "SKitsConfigs"];

    public static async Task<ConnectionTestResult> TestSourceAsync(
        string connectionString, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Joined, the six names form a 58-character list, well within the 4000-character
            // parameter used by QueryStringSetAsync.
            var present = await QueryStringSetAsync(
                connection,
                "SELECT name FROM sys.tables WHERE name IN (SELECT value FROM STRING_SPLIT(@names, ','));",
                string.Join(',', RequiredLegacyTables), cancellationToken).ConfigureAwait(false);

            // Any expected name the query did not return counts as missing, so an empty result
            // reports all six tables.
            var missing = RequiredLegacyTables.Where(t => !present.Contains(t)).ToArray();
            stopwatch.Stop();
            // Success needs every table; ServerVersion is read here while the connection is still
            // open, before the using disposes it.
            return missing.Length == 0
                ? new ConnectionTestResult(true,
                    $"Connected to {ConnectionStringRedactor.Describe(connectionString)}. All {RequiredLegacyTables.Length} signature tables present.",
                    connection.ServerVersion, stopwatch.Elapsed)
                : new ConnectionTestResult(false,
                    $"Connected, but this does not look like a legacy ValviVia database. Missing tables: {string.Join(", ", missing)}.",
                    connection.ServerVersion, stopwatch.Elapsed);
        }
        catch (SqlException ex)
        {
            stopwatch.Stop();
            // SQL failures get the connection string passed along so the message can describe the
            // target; InvalidOperationException from an unusable connection, and ArgumentException
            // from a malformed string or unknown keyword, are reported without it.
            return ConnectionTestResult.FromError(ex, connectionString, stopwatch.Elapsed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            stopwatch.Stop();
            return ConnectionTestResult.FromError(ex, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Same flow as TestSourceAsync, but checks schema names in sys.schemas rather than table
    /// names.
    /// </summary>
    public static async Task<ConnectionTestResult> TestTargetAsync(
        string connectionString, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            var present = await QueryStringSetAsync(
                connection,
                "SELECT name FROM sys.schemas WHERE name IN (SELECT value FROM STRING_SPLIT(@names, ','));",
                string.Join(',', RequiredTargetSchemas), cancellationToken).ConfigureAwait(false);

            // As with the tables, a name absent from the returned set is reported, and a database
            // with none of the schemas lists all four.
            var missing = RequiredTargetSchemas.Where(s => !present.Contains(s)).ToArray();
            stopwatch.Stop();
            return missing.Length == 0
                ? new ConnectionTestResult(true,
                    $"Connected to {ConnectionStringRedactor.Describe(connectionString)}. All target schemas present.",
                    connection.ServerVersion, stopwatch.Elapsed)
                : new ConnectionTestResult(false,
                    $"Connected, but this does not look like an CalbeLor tenant database. Missing schemas: {string.Join(", ", missing)}. Run the application once against this tenant so EF migrations create them.",
                    connection.ServerVersion, stopwatch.Elapsed);
        }
        catch (SqlException ex)
        {
            stopwatch.Stop();
            return ConnectionTestResult.FromError(ex, connectionString, stopwatch.Elapsed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            stopwatch.Stop();
            return ConnectionTestResult.FromError(ex, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Reports success with the tenant count; unlike the other tests it has no partial-success
    /// branch, since any problem reading the table surfaces as an exception.
    /// </summary>
    public static async Task<ConnectionTestResult> TestRegistryAsync(
        string connectionString, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // A missing schema, a missing table or a lack of read permission makes this query
            // raise SqlException, which is caught below.
            await using var command = new SqlCommand("SELECT COUNT(*) FROM Tenant.Tenants;", connection);

            // ExecuteScalarAsync returns the count as an object, so it is converted with the
            // invariant culture.
            var count = Convert.ToInt32(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                System.Globalization.CultureInfo.InvariantCulture);

            stopwatch.Stop();
            return new ConnectionTestResult(true, $"Connected to the platform registry. {count} tenant(s) found.",
                connection.ServerVersion, stopwatch.Elapsed);
        }
        catch (SqlException ex)
        {
            stopwatch.Stop();
            var failure = ConnectionTestResult.FromError(ex, connectionString, stopwatch.Elapsed);

            // The with expression copies the failure and changes only Message, adding the table
            // name in front of the original text.
            return failure with { Message = $"Could not read Tenant.Tenants: {failure.Message}" };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            stopwatch.Stop();
            return ConnectionTestResult.FromError(ex, stopwatch.Elapsed);
        }
    }

    private static async Task<HashSet<string>> QueryStringSetAsync(
        SqlConnection connection, string sql, string namesCsv, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(sql, connection);
        // The parameter is typed as NVARCHAR(4000) so the server receives a Unicode string of
        // declared size for STRING_SPLIT.
        command.Parameters.Add("@names", System.Data.SqlDbType.NVarChar, 4000).Value = namesCsv;

        // Case-insensitive so a name returned in a different case still matches the spelling in
        // the expected arrays.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // sys.tables is not filtered by schema, so a table of the right name in any schema
            // counts, and repeats collapse in the set.
            found.Add(reader.GetString(0));
        }

        return found;
    }
}
