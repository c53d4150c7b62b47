using CalbeLor.LegacyMigrator.Core.Configuration;
using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Toggles <c>LOCK_ESCALATION</c> on the target tables of the selected modules.
/// Disabling it keeps the many row locks taken by bulk writes from escalating into one
/// table lock; restoring sets the tables back to <c>TABLE</c>.
/// </summary>
public static class TargetLockEscalation
{
    /// <summary>
    /// Tables whose lock escalation this feature changes, derived from the selected modules.
    /// Each module contributes its parent table together with its child tables.
    /// </summary>
    public static IReadOnlyList<string> TablesFor(IEnumerable<MigrationModule> modules)
    {
        var tables = new List<string>();
        // Duplicate modules contribute their tables once. An empty module list gives an empty
        // list, which SetAsync treats as nothing to do.
        foreach (var module in modules.Distinct())
        {
            // Each module adds its parent table first, then its children, and callers process the
            // tables in this order. Modules not listed here add nothing.
            tables.AddRange(module switch
            {
                MigrationModule.SentInvoices =>
                    ["EInvoices.Invoices", "EInvoices.InvoiceTransactions", "EInvoices.InvoiceTaxs",
                     "EInvoices.InvoiceTransactionTaxs", "EInvoices.InvoiceErrors"],
                MigrationModule.ReceivedInvoices =>
                    ["EReceivedInvoices.ReceivedInvoices", "EReceivedInvoices.ReceivedInvoiceTransactions",
                     "EReceivedInvoices.ReceivedInvoiceTaxs", "EReceivedInvoices.ReceivedInvoiceTransactionTaxs",
                     "EReceivedInvoices.ReceivedInvoiceErrorss"],
                MigrationModule.Receipts =>
                    ["EReceipts.Receipts", "EReceipts.ReceiptTransactions", "EReceipts.ReceiptTaxs",
                     "EReceipts.ReceiptTransactionTaxs", "EReceipts.ReceiptErrors"],
                _ => Array.Empty<string>(),
            });
        }

        return tables;
    }

    public static Task<int> DisableAsync(string connectionString, IEnumerable<MigrationModule> modules, CancellationToken ct)
        => SetAsync(connectionString, TablesFor(modules), "DISABLE", ct);

    public static Task<int> RestoreAsync(string connectionString, IEnumerable<MigrationModule> modules, CancellationToken ct)
        => SetAsync(connectionString, TablesFor(modules), "TABLE", ct);

    /// <summary>
    /// Emits only the bare ALTER statements. The existence and current-mode check that SetAsync
    /// wraps around each statement is not included.
    /// </summary>
    public static string Script(IEnumerable<MigrationModule> modules, bool disable = true) =>
        string.Join(Environment.NewLine, TablesFor(modules).Select(t => Statement(t, disable ? "DISABLE" : "TABLE")));

    private static string Statement(string table, string mode)
    {
        var (schema, name) = Split(table);
        return $"ALTER TABLE [{schema}].[{name}] SET (LOCK_ESCALATION = {mode});";
    }

    /// <summary>
    /// Returns how many tables were actually changed; a table already in the requested mode
    /// is not counted.
    ///
    /// Each statement runs under a <c>LOCK_TIMEOUT</c>. A table whose statement times out is
    /// retried after a pause; if it still times out on the last attempt, the remaining tables
    /// are processed and that timeout is rethrown at the end.
    /// </summary>
    private static async Task<int> SetAsync(string connectionString, IReadOnlyList<string> tables, string mode, CancellationToken ct)
    {
        if (tables.Count == 0)
        {
            return 0;
        }

        var changed = 0;
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        SqlException? lastTimeout = null;

        foreach (var table in tables)
        {
            var (schema, name) = Split(table);

            // A lock timeout is retried; anything else propagates.
            var done = false;
            // In the worst case a table gets five 2-second lock waits and four 3-second pauses,
            // about 22 seconds, before the loop moves on.
            for (var attempt = 1; attempt <= Attempts && !done; attempt++)
            {
                // A fresh command for each attempt keeps the three parameters from being added
                // twice to one collection.
                await using var command = conn.CreateCommand();
                // The 60-second command timeout is well above the 2-second lock timeout, so a
                // blocked ALTER fails with error 1222 rather than a client timeout.
                command.CommandTimeout = 60;

                // The statement runs only when the table is not yet in the requested mode.
                command.CommandText =
                    $"SET LOCK_TIMEOUT {LockTimeoutMillis};\r\n" +
                    "IF EXISTS (\r\n" +
                    "    SELECT 1 FROM sys.tables t\r\n" +
                    "    JOIN sys.schemas s ON s.schema_id = t.schema_id\r\n" +
                    "    WHERE s.name = @Schema AND t.name = @Table AND t.lock_escalation_desc <> @Mode)\r\n" +
                    $"BEGIN\r\n    {Statement(table, mode)}\r\n    SELECT 1;\r\nEND\r\nELSE SELECT 0;";

                command.Parameters.AddWithValue("@Schema", schema);
                command.Parameters.AddWithValue("@Table", name);
                // DISABLE and TABLE match the sys.tables.lock_escalation_desc values, so one
                // string drives both the check and the ALTER.
                command.Parameters.AddWithValue("@Mode", mode);

                try
                {
                    // SELECT 1 or SELECT 0 comes back as an int. A table missing from the target
                    // also yields 0, so it is neither altered nor counted.
                    if (await command.ExecuteScalarAsync(ct).ConfigureAwait(false) is int n)
                    {
                        changed += n;
                    }

                    done = true;
                }
                catch (SqlException ex) when (ex.Number == LockRequestTimedOut && attempt < Attempts)
                {
                    await Task.Delay(RetryPause, ct).ConfigureAwait(false);
                }
                catch (SqlException ex) when (ex.Number == LockRequestTimedOut)
                {
                    // The last attempt timed out: the table is skipped.
                    lastTimeout = ex;
                }
            }
        }

        // The throw comes only after every table has been tried, so one blocked table does not
        // keep the others from being switched.
        if (lastTimeout is not null)
        {
            throw lastTimeout;
        }

        return changed;
    }

    /// <summary>
    /// Splits at the first dot. A name without a dot is taken to be in dbo.
    /// </summary>
    private static (string Schema, string Name) Split(string table)
    {
        var separator = table.IndexOf('.');
        return separator < 0 ? ("dbo", table) : (table[..separator], table[(separator + 1)..]);
    }

    internal const int LockTimeoutMillis = 2000;
    private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(3);
    internal const int Attempts = 5;
    private const int LockRequestTimedOut = 1222;
}
