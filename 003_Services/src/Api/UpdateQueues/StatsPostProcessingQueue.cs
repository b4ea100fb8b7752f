/*
 * Holds a private BatchingChannelQueue of computer names and passes every enqueue, read and count
 * call straight through to it. It implements IBatchingQueueReader, so a ChannelBatchWorker can
 * consume it.
 */
using Services.BatchChannelWorker;

namespace Services.Api.UpdateQueues
{
    public sealed class StatsPostProcessingQueue : IBatchingQueueReader<string>
    {
        private readonly BatchingChannelQueue<string> _queue;

        public StatsPostProcessingQueue()
        {
            // The queue is created here rather than injected, so it gets the default capacity of
            // 10000 and each instance has its own queue.
            _queue = new BatchingChannelQueue<string>();
        }

        public int Count => _queue.Count;

        public long TotalEnqueued => _queue.TotalEnqueued;

        public ValueTask EnqueueAsync(string computerName, CancellationToken cancellationToken = default) => _queue.EnqueueAsync(computerName, cancellationToken);

        public Task EnqueueManyAsync(IEnumerable<string> computerNames, CancellationToken cancellationToken = default) => _queue.EnqueueManyAsync(computerNames, cancellationToken);

        public ValueTask<string> ReadAsync(CancellationToken cancellationToken = default) => _queue.ReadAsync(cancellationToken);

        public bool TryRead(out string computerName) => _queue.TryRead(out computerName);

        public ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default) => _queue.WaitToReadAsync(cancellationToken);
    }
}
