/*
 * Stores each batch of ApplicationCrashRecord collected by ChannelBatchWorker in the
 * ApplicationCrashes table, using a new context and one SaveChangesAsync call per batch. If saving
 * throws, the base class records the whole batch as failed.
 */
using Microsoft.EntityFrameworkCore;
using Models.ApplicationCrashes;
using Models.Context;
using Services.BatchChannelWorker;

namespace Services.Api.QueueWorkers
{
    public class ApplicationCrashQueueWorker : ChannelBatchWorker<ApplicationCrashRecord>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public override string Name => "ApplicationCrashes";

        public ApplicationCrashQueueWorker(
            BatchingChannelQueue<ApplicationCrashRecord> queue,
            IDbContextFactory<WsmContext> contextFactory)
            : base(queue)
        {
            _contextFactory = contextFactory;
        }

        protected override async Task FlushBatchAsync(
            List<ApplicationCrashRecord> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await db.ApplicationCrashes.AddRangeAsync(batch, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
