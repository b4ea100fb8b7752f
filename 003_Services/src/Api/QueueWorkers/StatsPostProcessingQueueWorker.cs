using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Services.Api.UpdateQueues;
using Services.BatchChannelWorker;
using Wsm.ComputeRecommendations;

namespace Services.Api.QueueWorkers
{
    /// <summary>
    /// Handles each WorkSpace whose computer name StatsQueueWorker handed on: its newest stat's
    /// uptime and OS version go to the WorkSpace (IStatService.UpdateWorkspaceStats), then its
    /// compute type is evaluated: the recent stats average becomes the WorkSpace's AP and AM, the policy moves the alert
    /// streak in AlertCount, a threshold breach is kept as a ComputeAlert, and a recommendation
    /// (outside the cooldown) sets AutoChangeAlertTime, ChangeTypeTo and AutoChangePending. The
    /// thresholds come from the portal configuration.
    /// </summary>
    public class StatsPostProcessingQueueWorker : ChannelBatchWorker<string>
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IComputeRecommendationPolicy _policy;
        private readonly IServiceScopeFactory _scopeFactory;

        public override string Name => "StatsPostProcessing";

        public StatsPostProcessingQueueWorker(
            StatsPostProcessingQueue queue,
            IDbContextFactory<WsmContext> contextFactory,
            IComputeRecommendationPolicy policy,
            IServiceScopeFactory scopeFactory)
            : base(queue)
        {
            _contextFactory = contextFactory;
            _policy = policy;
            _scopeFactory = scopeFactory;
        }

        protected override async Task FlushBatchAsync(
            List<string> batch,
            CancellationToken cancellationToken)
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var config = await db.PortalConfiguration.FirstOrDefaultAsync(cancellationToken);
            var thresholds = new UtilisationThresholds(config.HMU, config.HPU, config.LMU, config.LPU);
            var now = DateTime.Now;
            using var scope = _scopeFactory.CreateScope();
            var statService = scope.ServiceProvider.GetRequiredService<IStatService>();

            var computerNames = batch.Distinct().ToList();
            var workspaces = await db.DirectoryWorkspaces
                .Where(x => computerNames.Contains(x.ComputerName))
                .ToListAsync(cancellationToken);

            foreach (var ws in workspaces)
            {
                var newest = await db.Stats.AsNoTracking()
                    .Where(x => x.ComputeTypeName == ws.ComputerName)
                    .OrderByDescending(x => x.Updatetime)
                    .FirstOrDefaultAsync(cancellationToken);
                if (newest != null)
                    await statService.UpdateWorkspaceStats(newest);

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
