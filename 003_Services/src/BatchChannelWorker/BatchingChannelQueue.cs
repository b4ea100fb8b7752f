/*
 * Provides a bounded channel that many writers fill and a single reader drains, with counters for
 * current depth and total items added. EnqueueAsync waits while the channel is at capacity.
 * ChannelBatchWorker reads it through ReadAsync, TryRead and WaitToReadAsync, and Complete ends
 * writing.
 */
using System.Threading.Channels;

namespace Services.BatchChannelWorker
{
    public class BatchingChannelQueue<T> : IBatchingQueueReader<T>
    {
        private readonly Channel<T> _channel;
        private int _count;
        private long _totalEnqueued;

        public BatchingChannelQueue(int capacity = 10000)
        {
            // SingleReader allows only one consumer to read at a time, which matches a single
            // ChannelBatchWorker loop. Wait mode makes writers pause at capacity instead of
            // dropping items.
            var options = new BoundedChannelOptions(capacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            };
            _channel = Channel.CreateBounded<T>(options);
        }

        public int Count => Volatile.Read(ref _count);

        public long TotalEnqueued => Volatile.Read(ref _totalEnqueued);

        public async ValueTask EnqueueAsync(T item, CancellationToken cancellationToken = default)
        {
            await _channel.Writer.WriteAsync(item, cancellationToken);
            // The counters change after the channel operation completes, so Count is approximate
            // and can briefly lag, or even run below zero, while a write and a read overlap.
            Interlocked.Increment(ref _count);
            Interlocked.Increment(ref _totalEnqueued);
        }

        /// <summary>
        /// Items are written one at a time in order, and each write may wait for space, so a large
        /// sequence can block partway through.
        /// </summary>
        public async Task EnqueueManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            foreach (var item in items)
                await EnqueueAsync(item, cancellationToken);
        }

        public async ValueTask<T> ReadAsync(CancellationToken cancellationToken = default)
        {
            var item = await _channel.Reader.ReadAsync(cancellationToken);
            Interlocked.Decrement(ref _count);
            return item;
        }

        public bool TryRead(out T item)
        {
            if (_channel.Reader.TryRead(out item))
            {
                Interlocked.Decrement(ref _count);
                return true;
            }

            return false;
        }

        public ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default)
            => _channel.Reader.WaitToReadAsync(cancellationToken);

        /// <summary>
        /// After completion, further writes throw ChannelClosedException; once the channel is
        /// empty, WaitToReadAsync returns false and ReadAsync throws.
        /// </summary>
        public void Complete() => _channel.Writer.TryComplete();
    }
}
