using Microsoft.Data.SqlClient;

namespace WSM.Helpers;

/// <summary>
/// Runs a database read again when SQL Server chose it as a deadlock victim (error 1205), which
/// the busy workspace tables can cause while the sync writes to them. Other exceptions, and a
/// deadlock on the last attempt, are thrown to the caller.
/// </summary>
public static class SqlDeadlockRetry
{
    private const int DeadlockErrorNumber = 1205;

    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default,
        int maxAttempts = 3)
    {
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                return await operation(cancellationToken);
            }
            catch (Exception ex) when (attempt < maxAttempts && IsDeadlock(ex))
            {
                // Back off a little longer after each deadlock: 200 ms, 400 ms …
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken);
            }
        }
    }

    /// <summary>True when the exception or one of its inner exceptions is a SQL Server deadlock.</summary>
    private static bool IsDeadlock(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is SqlException sqlException && sqlException.Number == DeadlockErrorNumber)
                return true;
        }

        return false;
    }
}
