/*
 * Writes batches of WorkspaceActivity collected by ChannelBatchWorker into the Activities table
 * with one SaveChangesAsync call per batch. After the save succeeds, it schedules a Hangfire job
 * that post-processes the saved rows by their ids.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.Api.PostProcessing;
using Services.BatchChannelWorker;

namespace Services.Api.QueueWorkers
{
    public class ActivityQueueWorker : ChannelBatchWorker<WorkspaceActivity>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public override string Name => "Activity";

        public ActivityQueueWorker(
        BatchingChannelQueue<WorkspaceActivity> queue,
        IDbContextFactory<WsmContext> contextFactory)
        : base(queue)
        {
            _contextFactory = contextFactory;
        }

        protected override async Task FlushBatchAsync(
            List<WorkspaceActivity> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            await db.Activities.AddRangeAsync(batch, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);

            // SaveChangesAsync fills in the generated keys on the tracked entities, so rows that
            // still have an Id of 0 or less are left out of the post-processing list.
            var activityIds = batch
                .Where(x => x.Id > 0)
                .Select(x => x.Id)
                .ToList();

            if (activityIds.Count > 0)
            {
                // The job is only scheduled once the save has returned; if saving throws, the base
                // class counts the batch as failed and no job is queued.
                BackgroundJob.Enqueue<ActivityPostProcessor>(x => 
                x.ProcessWorkspaceActivityAsync(activityIds));
            }
        }
    }
}
