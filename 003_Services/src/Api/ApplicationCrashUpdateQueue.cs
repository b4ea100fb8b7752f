/*
 * Gives callers an add-only handle on a BatchingChannelQueue of ApplicationCrashRecord, which
 * ApplicationCrashQueueWorker drains in batches; EnqueueAsync waits whenever the bounded queue is
 * full.
 */
using Models.ApplicationCrashes;
using Services.BatchChannelWorker;

namespace Services.Api
{
    public class ApplicationCrashUpdateQueue
    {
        private readonly BatchingChannelQueue<ApplicationCrashRecord> _queue;

        public ApplicationCrashUpdateQueue(BatchingChannelQueue<ApplicationCrashRecord> queue)
        {
            _queue = queue;
        }

        public ValueTask EnqueueAsync(ApplicationCrashRecord crashRecord, CancellationToken cancellationToken = default)
            => _queue.EnqueueAsync(crashRecord, cancellationToken);
    }
}
