/*
 * Stores each batch of WorkspaceStartupMetric collected by ChannelBatchWorker in the
 * WorkspaceStartupMetrics table, using a new context and one SaveChangesAsync call per batch. If
 * saving throws, the base class counts the whole batch as failed.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.BatchChannelWorker;

namespace Services.Api.QueueWorkers
{
    public class StartupMetricsQueueWorker : ChannelBatchWorker<WorkspaceStartupMetric>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public override string Name => "Startup";

        public StartupMetricsQueueWorker(
            BatchingChannelQueue<WorkspaceStartupMetric> queue,
            IDbContextFactory<WsmContext> contextFactory)
            : base(queue)
        {
            _contextFactory = contextFactory;
        }

        protected override async Task FlushBatchAsync(
            List<WorkspaceStartupMetric> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await db.WorkspaceStartupMetrics.AddRangeAsync(batch, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
