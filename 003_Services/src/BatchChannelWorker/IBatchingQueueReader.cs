/*
 * Declares a queue's reading side: waiting, non-blocking and async reads, plus current and
 * total-enqueued counts.
 */
namespace Services.BatchChannelWorker;

public interface IBatchingQueueReader<T> {
    ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default);
    bool TryRead(out T item);
    ValueTask<T> ReadAsync(CancellationToken cancellationToken = default);
    int Count { get; }
    long TotalEnqueued { get; }
}
