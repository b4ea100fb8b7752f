/*
 * Gives callers an add-only handle on a BatchingChannelQueue of ApplicationUsageSnapshot, which
 * ApplicationUsageQueueWorker drains in batches; EnqueueAsync waits whenever the bounded queue is
 * full.
 */
using Models.ApplicationUsage;
using Services.BatchChannelWorker;

namespace Services.Api
{
    public class ApplicationUsageUpdateQueue
    {
        private readonly BatchingChannelQueue<ApplicationUsageSnapshot> _queue;

        public ApplicationUsageUpdateQueue(BatchingChannelQueue<ApplicationUsageSnapshot> queue)
        {
            _queue = queue;
        }

        public ValueTask EnqueueAsync(ApplicationUsageSnapshot snapshot, CancellationToken cancellationToken = default)
            => _queue.EnqueueAsync(snapshot, cancellationToken);
    }
}
