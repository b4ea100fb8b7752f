using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Hybrid;

namespace Services
{
    /// <summary>
    /// Queue name defaults to "default", and jobs count as non-critical unless the caller says
    /// otherwise.
    /// </summary>
    public interface IBackgroundLoadGuardService
    {
        /// <summary>True if background work should be skipped due to overload.</summary>
        bool ShouldSkip(string jobName, bool isCritical = false, string queueName = "default");

        /// <summary>Returns the number of scheduled job-invocations with EnqueuedAt before 'now'.</summary>
        long GetQueueDepth(string queueName = "default");
    }
}
