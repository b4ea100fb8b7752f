using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.Api.UpdateQueues;
using Services.BatchChannelWorker;

namespace Services.Api.QueueWorkers
{
    /// <summary>
    /// Inserts each stats batch with a single SaveChanges on a new context, then hands the
    /// batch's computer names to stats post-processing. If the insert throws, the base class
    /// counts the whole batch as failed and nothing is handed on.
    /// </summary>
    public class StatsQueueWorker : ChannelBatchWorker<Stat>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly StatsPostProcessingQueue _postProcessingQueue;

        public override string Name => "Stats";

        public StatsQueueWorker(
            BatchingChannelQueue<Stat> queue,
            IDbContextFactory<WsmContext> contextFactory,
            StatsPostProcessingQueue postProcessingQueue)
            : base(queue)
        {
            _contextFactory = contextFactory;
            _postProcessingQueue = postProcessingQueue;
        }

        protected override async Task FlushBatchAsync(
            List<Stat> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await db.Stats.AddRangeAsync(batch, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);

            // The agent sends the computer name in ComputeTypeName; each name is handed on once
            // per batch.
            var computerNames = batch
                .Select(x => x.ComputeTypeName)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            await _postProcessingQueue.EnqueueManyAsync(computerNames, cancellationToken);
        }
    }
}
