/*
 * Runs an async action and retries it only while its exception message contains "Rate exceeded",
 * waiting for a delay the core service picks for the attempt number, account and region. Any other
 * exception propagates at once; exhausting the retries throws.
 */
using System;
using System.Threading.Tasks;

namespace Services.AmazonWsm.Strategies;

public class AmazonRetryStrategy(int maxRetries, IAmazonCoreService coreService, string account, string region)
{
    private readonly int _maxRetries = maxRetries;
    private readonly IAmazonCoreService _coreService = coreService;
    private readonly string _account = account;
    private readonly string _region = region;

    public async Task ExecuteAsync(Func<Task> action)
    {
        var attempts = 0;
        // If maxRetries is zero or less, the action never runs and the method throws.
        while (attempts < _maxRetries)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex) when (ex.Message.Contains("Rate exceeded"))
            {
                await Task.Delay(_coreService.GetSleep(attempts + 1, _account, _region));
                attempts++;
            }
        }
        throw new Exception("Max retries exceeded.");
    }
}
