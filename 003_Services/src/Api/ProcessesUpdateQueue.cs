/*
 * Gives callers an add-only handle on a BatchingChannelQueue of WorkSpaceProcess, which
 * ProcessesQueueWorker drains in batches; EnqueueAsync waits while the bounded queue is full.
 */
using Models;
using Services.BatchChannelWorker;

namespace Services.Api
{
    public class ProcessesUpdateQueue
    {
        private readonly BatchingChannelQueue<WorkSpaceProcess> _queue;

        public ProcessesUpdateQueue(BatchingChannelQueue<WorkSpaceProcess> queue)
        {
            _queue = queue;
        }

        public ValueTask EnqueueAsync(WorkSpaceProcess process, CancellationToken cancellationToken = default)
            => _queue.EnqueueAsync(process, cancellationToken);
    }
}
