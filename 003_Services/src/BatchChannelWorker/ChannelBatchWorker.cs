/*
 * Runs as a hosted background loop that reads one IBatchingQueueReader into batches and hands each
 * batch to the subclass's FlushBatchAsync. A batch closes when it reaches BatchSize, when
 * FlushInterval has passed since its first item arrived, when the channel reports no more data, or
 * on shutdown. FlushSafelyAsync wraps every flush with counters and timestamps, which GetSnapshot
 * reports through IQueueMonitor without locks. When the loop stops, items already in the channel
 * are flushed in BatchSize chunks with no cancellation token.
 */
using Microsoft.Extensions.Hosting;
using Models.Dto.ApiQueue;

namespace Services.BatchChannelWorker
{
    public abstract class ChannelBatchWorker<T> : BackgroundService, IQueueMonitor
    {
        private readonly IBatchingQueueReader<T> _queue;

        private int _processingCount;
        /// <summary>
        /// Stored as 1 or 0 rather than as a bool, because Interlocked.Exchange does not take bool.
        /// </summary>
        private int _isProcessing;

        private long _totalProcessed;
        private long _totalFailed;
        private long _totalBatchSize;
        private long _totalFlushCount;

        private int _lastBatchSize;
        private int _largestBatchSize;

        /// <summary>
        /// These timestamps use local time and are plain fields, so a snapshot can see them
        /// slightly out of step with the counters.
        /// </summary>
        private DateTime? _lastFlushStartedAt;
        private DateTime? _lastFlushCompletedAt;
        private DateTime? _lastSuccessfulFlushAt;
        private DateTime? _lastFailedFlushAt;

        private string? _lastError;

        protected ChannelBatchWorker(IBatchingQueueReader<T> queue)
        {
            _queue = queue;
        }

        protected abstract Task FlushBatchAsync(
            List<T> batch,
            CancellationToken cancellationToken);

        protected virtual int BatchSize => 50;

        protected virtual TimeSpan FlushInterval => TimeSpan.FromSeconds(15);

        public virtual string Name => GetType().Name;

        /// <summary>
        /// AverageBatchSize counts successful flushes only; for example, 3 flushes of 100 items in
        /// total give 33.33, and the value is 0 before the first one.
        /// </summary>
        public QueueMonitorDto GetSnapshot()
        {
            var totalFlushCount = Volatile.Read(ref _totalFlushCount);
            var totalBatchSize = Volatile.Read(ref _totalBatchSize);

            return new QueueMonitorDto
            {
                Name = Name,
                QueuedCount = _queue.Count,
                ProcessingCount = Volatile.Read(ref _processingCount),
                TotalEnqueued = _queue.TotalEnqueued,
                TotalProcessed = Volatile.Read(ref _totalProcessed),
                TotalFailed = Volatile.Read(ref _totalFailed),
                LastBatchSize = Volatile.Read(ref _lastBatchSize),
                LargestBatchSize = Volatile.Read(ref _largestBatchSize),
                AverageBatchSize = totalFlushCount == 0
                    ? 0
                    : Math.Round(totalBatchSize / (double)totalFlushCount, 2),
                IsProcessing = Volatile.Read(ref _isProcessing) == 1,
                LastFlushStartedAt = _lastFlushStartedAt,
                LastFlushCompletedAt = _lastFlushCompletedAt,
                LastSuccessfulFlushAt = _lastSuccessfulFlushAt,
                LastFailedFlushAt = _lastFailedFlushAt,
                LastError = _lastError,
                BatchSize = BatchSize,
                FlushIntervalSeconds = (int)FlushInterval.TotalSeconds
            };
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    var batch = new List<T>(BatchSize);
                    

                    try
                    {
                        // This waits with no timeout, so the flush timer below only starts once a
                        // first item arrives; an empty queue never produces an empty flush.
                        var firstItem = await _queue.ReadAsync(stoppingToken);
                        batch.Add(firstItem);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // A linked source lets the delay end either on shutdown or when this batch
                    // closes, so the timer does not outlive its batch.
                    using var flushCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    var flushDelayTask = Task.Delay(FlushInterval, flushCts.Token);

                    while (batch.Count < BatchSize && !stoppingToken.IsCancellationRequested)
                    {
                        // Takes whatever is already buffered without awaiting, which fills fast
                        // batches in one pass.
                        while (batch.Count < BatchSize && _queue.TryRead(out var item))
                            batch.Add(item);

                        if (batch.Count >= BatchSize)
                            break;

                        // A fresh wait task is created on each pass; if the timer wins, the wait
                        // task is left behind and the batch is flushed partly filled.
                        var waitForMoreDataTask = _queue.WaitToReadAsync(stoppingToken).AsTask();
                        var completedTask = await Task.WhenAny(waitForMoreDataTask, flushDelayTask);

                        if (completedTask == flushDelayTask)
                            break;

                        bool hasMoreData;
                        try
                        {
                            hasMoreData = await waitForMoreDataTask;
                        }
                        catch (OperationCanceledException)
                        {
                            // Shutdown while collecting. The partial batch is flushed below.
                            break;
                        }
                        // False means the channel has been completed and is empty, so the batch
                        // collected so far is flushed.
                        if (!hasMoreData)
                            break;
                    }

                    flushCts.Cancel();

                    // Once stopping has begun, the flush gets CancellationToken.None so the last
                    // batch is written in full rather than cancelled halfway.
                    await FlushSafelyAsync(
                        batch,
                        stoppingToken.IsCancellationRequested ? CancellationToken.None : stoppingToken);
                }
            }
            catch (Exception ex)
            {
                // Reached by exceptions that escape a flush, such as one thrown by
                // OnFlushFailedAsync, or by ReadAsync on a completed channel; the loop then ends.
                _lastError = ex.ToString();
            }
            finally
            {
                // Runs on every exit, including the early return on cancellation, so items that
                // are still buffered get one last chance to be written.
                await FlushRemainingAsync(CancellationToken.None);
            }
        }

        /// <summary>
        /// The loop retries the compare-exchange until it either stores a larger value or finds one
        /// that is already at least as large. For example, with 40 stored and 60 offered, 60 is
        /// written unless another writer has changed the value first, in which case the loop reads
        /// again.
        /// </summary>
        private void UpdateLargestBatchSize(int batchSize)
        {
            while (true)
            {
                var current = Volatile.Read(ref _largestBatchSize);
                if (batchSize <= current)
                    return;

                if (Interlocked.CompareExchange(
                    ref _largestBatchSize,
                    batchSize,
                    current) == current)
                {
                    return;
                }
            }
        }

        private async Task FlushSafelyAsync(List<T> batch, CancellationToken cancellationToken)
        {
            var batchCount = batch.Count;

            if (batchCount == 0)
                return;

            // A batch of 0 returned above, so these counters only move for real work, and the
            // finally block below undoes them whether the flush succeeds or throws.
            Interlocked.Exchange(ref _isProcessing, 1);
            Interlocked.Add(ref _processingCount, batchCount);

            _lastFlushStartedAt = DateTime.Now;

            Interlocked.Exchange(ref _lastBatchSize, batchCount);
            UpdateLargestBatchSize(batchCount);

            try
            {
                await FlushBatchAsync(batch, cancellationToken);

                Interlocked.Add(ref _totalProcessed, batchCount);
                Interlocked.Add(ref _totalBatchSize, batchCount);
                Interlocked.Increment(ref _totalFlushCount);

                _lastSuccessfulFlushAt = DateTime.Now;
                _lastError = null;
            }
            catch (Exception ex)
            {
                // A failure counts every item in the batch as failed, even if FlushBatchAsync
                // saved some of them before throwing.
                Interlocked.Add(ref _totalFailed, batchCount);

                _lastFailedFlushAt = DateTime.Now;
                _lastError = ex.ToString();

                // By default nothing happens here, so the failed items are dropped; a subclass can
                // override the hook to retry or log them.
                await OnFlushFailedAsync(batch, ex, cancellationToken);
            }
            finally
            {
                _lastFlushCompletedAt = DateTime.Now;
                Interlocked.Add(ref _processingCount, -batchCount);
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        }

        /// <summary>
        /// Only drains items already in the channel, without waiting for more, and cuts them into
        /// batches of at most BatchSize.
        /// </summary>
        private async Task FlushRemainingAsync(CancellationToken cancellationToken)
        {
            var batch = new List<T>(BatchSize);

            while (_queue.TryRead(out var item))
            {
                batch.Add(item);

                if (batch.Count >= BatchSize)
                {
                    await FlushSafelyAsync(batch, cancellationToken);
                    // The same list is cleared and refilled, so FlushBatchAsync and
                    // OnFlushFailedAsync must not keep a reference to it after they return.
                    batch.Clear();
                }
            }

            if (batch.Count > 0)
                await FlushSafelyAsync(batch, cancellationToken);
        }

        protected virtual Task OnFlushFailedAsync(
            List<T> batch,
            Exception exception,
            CancellationToken cancellationToken)
            => Task.CompletedTask;
    }
}
