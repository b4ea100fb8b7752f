/*
 * Gives callers an add-only handle on a BatchingChannelQueue of WorkspaceStartupMetric, which
 * StartupMetricsQueueWorker drains in batches; EnqueueAsync waits while the bounded queue is full.
 */
using Models;
using Services.BatchChannelWorker;

namespace Services.Api
{
    public class StartupMetricsUpdateQueue
    {
        private readonly BatchingChannelQueue<WorkspaceStartupMetric> _queue;

        public StartupMetricsUpdateQueue(BatchingChannelQueue<WorkspaceStartupMetric> queue)
        {
            _queue = queue;
        }

        public ValueTask EnqueueAsync(WorkspaceStartupMetric metric, CancellationToken cancellationToken = default)
            => _queue.EnqueueAsync(metric, cancellationToken);
    }
}
