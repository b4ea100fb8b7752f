/*
 * Runs an AWS call once and gives the caller a hook for throttling errors. On a throttling
 * exception, the optional onThrottled callback runs, any exception it throws is swallowed, and the
 * original exception is rethrown. Other exceptions pass through untouched.
 */
using Amazon.Runtime;

namespace Services.AmazonWsm.Facades
{
  public static class AwsRetryHandler
  {
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        Func<AmazonServiceException, Task> onThrottled = null,
        int maxAttempts = 5,
        int baseDelayMs = 250,
        int maxJitterMs = 3000)
    {
      try
      {
        return await operation();
      }
      catch (AmazonServiceException ex) when (IsThrottlingException(ex))
      {
        if (onThrottled != null)
        {
          try
          {
            await onThrottled(ex);
          }
          catch
          {
          }
        }

        // A bare throw keeps the original exception and its stack trace.
        throw;
      }
    }

    /// <summary>
    /// Same flow as the generic overload, for operations that return no result.
    /// </summary>
    public static async Task ExecuteWithRetryAsync(
        Func<Task> operation,
        Func<AmazonServiceException, Task> onThrottled = null,
        int maxAttempts = 5,
        int power = 2,
        int baseDelayMs = 250,
        int maxJitterMs = 3000)
    {
      try
      {
        await operation();
      }
      catch (AmazonServiceException ex) when (IsThrottlingException(ex))
      {
        if (onThrottled != null)
        {
          try
          {
            await onThrottled(ex);
          }
          catch
          {
          }
        }

        throw;
      }
    }

    /// <summary>
    /// Throttling is recognized by any of three error codes, compared exactly and case-sensitively,
    /// or by "Rate exceeded" in the message in any case.
    /// </summary>
    private static bool IsThrottlingException(AmazonServiceException ex)
    {
      return ex.ErrorCode == "ThrottlingException"
          || ex.ErrorCode == "Throttling"
          || ex.ErrorCode == "RequestLimitExceeded"
          || ex.Message.Contains("Rate exceeded", System.StringComparison.OrdinalIgnoreCase);
    }

  }
}
