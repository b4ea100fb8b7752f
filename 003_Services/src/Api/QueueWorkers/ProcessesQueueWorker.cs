/*
 * Stores each batch of WorkSpaceProcess collected by ChannelBatchWorker in the WorkspaceProcesses
 * table, using a new context and one SaveChangesAsync call per batch. If saving throws, the base
 * class counts the whole batch as failed.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.BatchChannelWorker;


namespace Services.Api.QueueWorkers
{
    public class ProcessesQueueWorker : ChannelBatchWorker<WorkSpaceProcess>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public override string Name => "Processes";

        public ProcessesQueueWorker(
            BatchingChannelQueue<WorkSpaceProcess> queue,
            IDbContextFactory<WsmContext> contextFactory)
            : base(queue)
        {
            _contextFactory = contextFactory;
        }

        protected override async Task FlushBatchAsync(
            List<WorkSpaceProcess> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await db.WorkspaceProcesses.AddRangeAsync(batch, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
