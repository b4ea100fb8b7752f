/*
 * Gives callers an add-only handle on a BatchingChannelQueue of Stat items; EnqueueAsync waits
 * while that bounded queue is full.
 */
using Models;
using Services.BatchChannelWorker;

namespace Services.Api
{
    public class StatsUpdateQueue
    {
        private readonly BatchingChannelQueue<Stat> _queue;

        public StatsUpdateQueue(BatchingChannelQueue<Stat> queue)
        {
            _queue = queue;
        }

        public ValueTask EnqueueAsync(Stat stat, CancellationToken cancellationToken = default)
            => _queue.EnqueueAsync(stat, cancellationToken);
    }
}
