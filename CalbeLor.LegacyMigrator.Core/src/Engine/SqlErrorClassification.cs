using Microsoft.Data.SqlClient;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Recognises duplicate-key failures.
/// </summary>
public static class SqlErrorClassification
{
    /// <summary>
    /// SQL Server 2627 / 2601: an insert collided on a primary key or unique index.
    /// </summary>
    /// <remarks>
    /// Checks the exception and every inner exception, by error number and by message.
    /// </remarks>
    public static bool IsPrimaryKeyViolation(Exception ex)
    {
        // Follows the inner-exception chain, because the SqlException may arrive wrapped in
        // another exception.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is SqlException sql)
            {
                if (sql.Number is 2627 or 2601)
                {
                    return true;
                }

                // Every error is checked, because a batch can raise several and Number reports
                // only the first.
                foreach (SqlError error in sql.Errors)
                {
                    if (error.Number is 2627 or 2601)
                    {
                        return true;
                    }
                }
            }

            // A text fallback for any exception type. It needs both phrases, so a duplicate on a
            // plain unique index is caught only by number.
            if (current.Message.Contains("PRIMARY KEY constraint", StringComparison.OrdinalIgnoreCase) &&
                current.Message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
