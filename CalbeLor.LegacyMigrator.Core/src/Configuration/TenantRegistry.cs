/*
 * Reads the tenant list from the Tenant.Tenants table of a registry database and looks up a single
 * tenant by id. ListAsync opens a new connection on each call, runs one query and turns each row
 * into a TenantDescriptor. FindAsync calls ListAsync and filters in memory, so every lookup
 * re-reads the whole table.
 */
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Configuration;

/// <summary>A tenant registered in the tenant registry (<c>Tenant.Tenants</c>).</summary>
public sealed record TenantDescriptor(
    string Id,
    string Identifier,
    string Name,
    bool IsActive,
    string ConnectionString)
{
    /// <summary>True when the tenant has its own dedicated database (ConnectionString set).</summary>
    public bool HasDedicatedDatabase => !string.IsNullOrWhiteSpace(ConnectionString);
}

/// <summary>Reads the tenant registry database.</summary>
public sealed class TenantRegistry
{
    /// <summary>
    /// Active tenants come first, then by Identifier. ISNULL turns a missing ConnectionString into
    /// '', so reading column 4 with GetString doesn't fail on DBNull, and HasDedicatedDatabase is
    /// false for that tenant.
    /// </summary>
    private const string ListSql = """
        SELECT  t.Id,
                t.Identifier,
                t.Name,
                t.IsActive,
                ISNULL(t.ConnectionString, '') AS ConnectionString
        FROM    Tenant.Tenants AS t
        ORDER BY t.IsActive DESC, t.Identifier;
        """;

    private readonly string _registryConnectionString;

    public TenantRegistry(string registryConnectionString)
    {
        _registryConnectionString = registryConnectionString;
    }

    public async Task<IReadOnlyList<TenantDescriptor>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = new(_registryConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using SqlCommand command = new(ListSql, connection);
        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        List<TenantDescriptor> results = new();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Columns are read by position, so the SELECT order must match the record's
            // constructor order. GetString and GetBoolean expect non-null values, so a NULL Id,
            // Identifier, Name or IsActive would throw.
            results.Add(new TenantDescriptor(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetBoolean(3),
                reader.GetString(4)));
        }

        return results;
    }

    public async Task<TenantDescriptor?> FindAsync(string tenantId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<TenantDescriptor> tenants = await ListAsync(cancellationToken).ConfigureAwait(false);
        // Ids are compared ignoring case, so "ABC" matches "abc". If ids repeat, the first in the
        // query's sort order wins.
        return tenants.FirstOrDefault(t => string.Equals(t.Id, tenantId, StringComparison.OrdinalIgnoreCase));
    }
}
