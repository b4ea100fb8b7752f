using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.Api.UpdateQueues;
using Services.BatchChannelWorker;
using Wsm.ComputeRecommendations;

namespace Services.Api.QueueWorkers
{
    /// <summary>
    /// Evaluates the compute type of each WorkSpace whose computer name StatsQueueWorker handed on:
    /// the recent stats average becomes the WorkSpace's AP and AM, the policy moves the alert
    /// streak in AlertCount, a threshold breach is kept as a ComputeAlert, and a recommendation
    /// (outside the cooldown) sets AutoChangeAlertTime, ChangeTypeTo and AutoChangePending. The
    /// thresholds come from the portal configuration.
    /// </summary>
    public class StatsPostProcessingQueueWorker : ChannelBatchWorker<string>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IComputeRecommendationPolicy _policy;

        public override string Name => "StatsPostProcessing";

        public StatsPostProcessingQueueWorker(
            StatsPostProcessingQueue queue,
            IDbContextFactory<WsmContext> contextFactory,
            IComputeRecommendationPolicy policy)
            : base(queue)
        {
            _contextFactory = contextFactory;
            _policy = policy;
        }

        protected override async Task FlushBatchAsync(
            List<string> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var config = await db.PortalConfiguration.FirstOrDefaultAsync(cancellationToken);
            var thresholds = new UtilisationThresholds(config.HMU, config.HPU, config.LMU, config.LPU);
            var now = DateTime.Now;

            var computerNames = batch.Distinct().ToList();
            var workspaces = await db.DirectoryWorkspaces
                .Where(x => computerNames.Contains(x.ComputerName))
                .ToListAsync(cancellationToken);

            foreach (var ws in workspaces)
            {
                // The newest samples only; the policy keeps those inside its window.
                var samples = await db.Stats
                    .Where(x => x.ComputeTypeName == ws.ComputerName)
                    .OrderByDescending(x => x.Updatetime)
                    .Take(ComputeRecommendationPolicy.MaximumSamples)
                    .Select(x => new UsageSample(x.Updatetime, x.MemoryInUse, x.ProcessorInUse))
                    .ToListAsync(cancellationToken);

                var average = _policy.CalculateRecentAverage(samples, now);
                if (average == null)
                {
                    continue;
                }

                ws.AP = average.ProcessorInUse;
                ws.AM = average.MemoryInUse;

                var evaluation = _policy.Evaluate(average, thresholds, ws.AlertCount ?? 0, ws.AutoChangeAlertTime, now);
                ws.AlertCount = evaluation.UpdatedAlertCount;

                if (evaluation.ThresholdReached)
                {
                    // The streak that breached: positive when Hot, negative when Cold.
                    db.ComputeAlerts.Add(new ComputeAlert
                    {
                        AlertTime = now,
                        EventCount = evaluation.State == UtilisationState.Hot
                            ? ComputeRecommendationPolicy.RecommendationThreshold
                            : -ComputeRecommendationPolicy.RecommendationThreshold,
                        Username = ws.Username,
                        WorkSpace = ws.WorkSpId,
                        WorkSpaceId = ws.DirectoryWorkspaceId
                    });
                }

                if (evaluation.ShouldRecommend)
                {
                    // A type the mapper keeps (top or bottom of the ladder, graphics) is not a
                    // change to make; only a change without manual approval is left pending when
                    // the portal changes compute types automatically.
                    var recommendation = _policy.GetComputeTypeRecommendation(ws.ComputeTypeName, evaluation.State);
                    ws.AutoChangeAlertTime = now;
                    ws.ChangeTypeTo = recommendation.TargetType != ws.ComputeTypeName ? recommendation.TargetType : null;
                    ws.AutoChangePending = config.AutoChange && ws.ChangeTypeTo != null && !recommendation.ManualApprovalRequired;
                }
            }

            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
