/*
 * Reads one column by name from the current row of a SqlDataReader, turning DBNull into an empty
 * string, 0, false or null depending on the method, and converting other values to the wanted
 * type. Each call resolves the column's ordinal afresh, so a name the result set lacks throws from
 * GetOrdinal.
 */
using CalbeLorShared.Numerics;
using Microsoft.Data.SqlClient;

using System.Globalization;

namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>Typed column accessors for legacy SQL readers (ADO.NET conventions without Dapper).</summary>
public static class SqlReaderExtensions
{
    public static string Str(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        // Non-null values of any SQL type become text through their own ToString.
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetValue(ordinal)?.ToString() ?? string.Empty;
    }

    public static string? StrOrNull(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();
    }

    public static decimal Dec(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        // Decimals go through the shared legacy converter with the invariant culture; here DBNull
        // becomes 0, whereas DecOrNull keeps it as null.
        return reader.IsDBNull(ordinal)
            ? 0m
            : LegacyDecimalConversion.FromObject(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static decimal? DecOrNull(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal)
            ? null
            : LegacyDecimalConversion.FromObject(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static int? IntOrNull(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        // Convert.ToInt32 rounds decimals to even, so 2.5 gives 2 and 3.5 gives 4, while a string
        // such as "2.5" throws instead.
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static bool Bool(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        // DBNull reads as false; a number counts as true when non-zero, and a string must be
        // "True" or "False" in any casing or Convert throws.
        return !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    public static DateTime? DateOrNull(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
    }

    public static byte[]? BytesOrNull(this SqlDataReader reader, string column)
    {
        ArgumentNullException.ThrowIfNull(reader);

        int ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : (byte[])reader.GetValue(ordinal);
    }
}
