using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Security;

/// <summary>
/// Content-level redaction: scrubs credential key/value pairs out of free text (for example exception
/// messages) and renders a connection string as a credential-free display label.
/// </summary>
public static partial class ConnectionStringRedactor
{
    private const string Mask = "***";

    // Matches key=value pairs whose key names a credential; the value runs to the next ';'.
    // Case-insensitive (connection-string keys are case-insensitive).
    [GeneratedRegex(@"(?<key>\b(?:password|pwd|user\s*id|uid|access[_\s]?token|client[_\s]?secret)\b\s*=)(?<value>[^;]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CredentialPairRegex { get; }

    /// <summary>Replaces the value of any credential-named key in <paramref name="text"/> with a fixed mask.</summary>
    public static string Redact(string text)
    {
        // Null and empty input both come back as an empty string, so callers can pass exception
        // text without checking it first.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The key text, including any spaces and the '=', stays and only the value is swapped. For
        // example "Password=abc;Server=x" becomes "Password=***;Server=x". Values are never
        // echoed.
        return CredentialPairRegex.Replace(text, match => match.Groups["key"].Value + Mask);
    }

    /// <summary>Returns a credential-free "server/catalog" label for UI display; never includes credentials.</summary>
    public static string Describe(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return "(not configured)";
        }

        try
        {
            // Parsing through the builder also handles key synonyms and quoting. Reading just the
            // two fields keeps credentials out of the label even when the string carries them.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            string server = string.IsNullOrWhiteSpace(builder.DataSource) ? "(no server)" : builder.DataSource;
            string catalog = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "(no catalog)" : builder.InitialCatalog;
            return server + "/" + catalog;
        }
        catch (ArgumentException)
        {
            // Malformed input gives a fixed label rather than the exception message, which could
            // repeat parts of the connection string.
            return "(unparseable connection string)";
        }
    }
}
