using System.Globalization;
using System.Text.Json;
using CalbeLorShared.Numerics;

namespace CalbeLor.LegacyMigrator.Core.Migrators;

/// <summary>
/// Static converters that turn a value pulled out of <see cref="LegacyReceipt.Header"/> —
/// the raw <c>JsonElement</c> the SQL loader stored it as — into the type the domain model
/// expects. Never throws on a missing or JSON-null value: every converter returns a safe default.
/// </summary>
internal static class LegacyCellValue
{
    /// <summary>
    /// Converts a raw cell value into its string representation; JSON strings are unwrapped, and a
    /// missing or JSON-null value becomes <see cref="string.Empty"/>.
    /// </summary>
    /// <param name="value">The raw cell value, or <c>null</c>.</param>
    /// <returns>The string, or an empty string when the value is missing or SQL NULL.</returns>
    public static string AsString(object? value)
    {
        if (value is null || value is DBNull)
        {
            return string.Empty;
        }

        if (value is JsonElement json)
        {
            // Booleans render as "True" or "False" to match bool.ToString. Numbers, objects and
            // arrays keep their raw JSON text.
            return json.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => string.Empty,
                JsonValueKind.String => json.GetString() ?? string.Empty,
                JsonValueKind.True => "True",
                JsonValueKind.False => "False",
                _ => json.ToString(),
            };
        }

        // Invariant formatting keeps 1.5m as "1.5" whatever the thread culture is.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Converts a raw cell value into a decimal; JSON numbers, strings and booleans are coerced,
    /// any other value goes through the shared invariant-culture converter, and a missing or
    /// JSON-null value becomes <c>0m</c>.
    /// </summary>
    public static decimal AsDecimal(object? value)
    {
        if (value is null || value is DBNull)
        {
            return 0m;
        }

        if (value is JsonElement json)
        {
            // A number outside the decimal range fails TryGetDecimal and becomes 0m, like a
            // string that does not parse.
            return json.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => 0m,
                JsonValueKind.Number => json.TryGetDecimal(out decimal d) ? d : 0m,
                JsonValueKind.String => decimal.TryParse(json.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? d : 0m,
                JsonValueKind.True => 1m,
                JsonValueKind.False => 0m,
                _ => 0m,
            };
        }

        return LegacyDecimalConversion.FromObject(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The null-vs-zero companion to <see cref="AsDecimal"/>: a column the caller needs to
    /// tell apart from "explicitly 0" returns <c>null</c> when the cell is absent or SQL NULL,
    /// and otherwise the exact same converter path <see cref="AsDecimal"/> takes.
    /// </summary>
    public static decimal? AsDecimalOrNull(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        // A JSON null has to stop here, because AsDecimal would turn it into 0m and lose the
        // null-versus-zero distinction this method exists for.
        if (value is JsonElement json && json.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }

        return AsDecimal(value);
    }

    /// <summary>
    /// Converts a raw cell value into a boolean; JSON booleans/numbers/strings are coerced, and a
    /// missing or JSON-null value becomes <c>false</c>.
    /// </summary>
    /// <param name="value">The raw cell value, or <c>null</c>.</param>
    /// <returns>The boolean, defaulting to <c>false</c> when the value is missing or SQL NULL.</returns>
    public static bool AsBoolean(object? value)
    {
        if (value is null || value is DBNull)
        {
            return false;
        }

        if (value is JsonElement json)
        {
            // A string counts as true when it reads "true" in any case or is exactly "1", so "yes"
            // gives false. Any nonzero number, including 0.5, gives true.
            return json.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => json.TryGetInt64(out long l) ? l != 0L : json.GetDouble() != 0d,
                JsonValueKind.String => bool.TryParse(json.GetString(), out bool b) ? b : string.Equals(json.GetString(), "1", StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
        }

        // Non-JSON values follow Convert.ToBoolean rules, so a plain string must read "True" or
        // "False".
        return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a raw cell value into a nullable 32-bit integer; JSON numbers and strings are
    /// coerced, and a missing or JSON-null value becomes <c>null</c>.
    /// </summary>
    public static int? AsInt32OrNull(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        if (value is JsonElement json)
        {
            // Numbers beyond the int range go through a checked cast, so 3000000000 throws
            // OverflowException. A fractional value like 2.7 fails both TryGet calls and is
            // truncated to 2. NumberStyles.Any lets a string such as "1,000" parse as 1000.
            return json.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => (int?)null,
                JsonValueKind.Number => json.TryGetInt32(out int i) ? i : (json.TryGetInt64(out long l) ? checked((int)l) : (int)json.GetDecimal()),
                JsonValueKind.String => int.TryParse(json.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out int i) ? i : (int?)null,
                _ => (int?)null,
            };
        }

        // Convert.ToInt32 rounds instead of truncating, with halves going to even: 2.5 becomes 2
        // and 3.5 becomes 4, unlike the JSON path.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a raw cell value into a byte array; a raw <c>byte[]</c> passes through, a JSON base64
    /// string is decoded, and a missing or JSON-null value becomes <c>null</c>.
    /// </summary>
    /// <param name="value">The raw cell value, or <c>null</c>.</param>
    /// <returns>The bytes, or <c>null</c> when the value is missing, SQL NULL, empty, or of another kind.</returns>
    public static byte[]? AsBytes(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        if (value is byte[] bytes)
        {
            // The array is returned as-is, so callers share it with the header dictionary.
            return bytes;
        }

        if (value is JsonElement json)
        {
            if (json.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return null;
            }

            if (json.ValueKind == JsonValueKind.String)
            {
                string? b64 = json.GetString();
                // Convert.FromBase64String throws FormatException on malformed text; only an empty
                // string maps to null.
                return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
            }

            return null;
        }

        if (value is string s)
        {
            return string.IsNullOrEmpty(s) ? null : Convert.FromBase64String(s);
        }

        return null;
    }
}
