/*
 * Wraps a BatchingChannelQueue of WorkspaceActivity so callers can only add items; EnqueueAsync
 * waits while the bounded queue is full, and ActivityQueueWorker reads batches from such a queue.
 */
using Models;
using Services.BatchChannelWorker;

namespace Services.Api
{
    public class ActivityUpdateQueue
    {
        private readonly BatchingChannelQueue<WorkspaceActivity> _queue;

        public ActivityUpdateQueue(BatchingChannelQueue<WorkspaceActivity> queue)
        {
            _queue = queue;
        }

        public ValueTask EnqueueAsync(WorkspaceActivity activity, CancellationToken cancellationToken = default)
            => _queue.EnqueueAsync(activity, cancellationToken);
    }
}
