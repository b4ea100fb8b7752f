/*
 * Seeds two workspaces whose alert streak sits one short of the recommendation point and queues
 * three high-processor stats for each. It then drains the stats worker and the post-processing
 * worker in that order, because the first fills the queue that the second reads. The stored rows
 * then show a size-up recommendation for the workspace outside cooldown, and only a recorded
 * breach for the one still inside it.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Models;
using Models.Context;
using Services;
using Services.Api;
using Services.Api.QueueWorkers;
using Services.Api.UpdateQueues;
using Services.BatchChannelWorker;
using WSM.Tests.Database;
using Wsm.ComputeRecommendations;

namespace WSM.Tests.Services;

/// <summary>
/// Agent stats through StatsQueueWorker and StatsPostProcessingQueueWorker on PostgreSQL.
/// </summary>
public class StatsPipelineTests
{
    /// <summary>
    /// Runs a worker's loop with its stopping token already cancelled: it skips the wait and writes
    /// everything queued through its shutdown drain, in batches, as the host's stop would.
    /// </summary>
    private static Task Drain(BackgroundService worker) =>
        (Task)typeof(BackgroundService).GetMethod("ExecuteAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(worker, new object[] { new CancellationToken(true) })!;

    [Fact]
    public async Task HotStreakPastThresholdRecommendsOneSizeUpUnlessInCooldown()
    {
        var factory = new PostgresFactory("wsm_test_stats");
        // Captured once, so the seeding and the later time checks use the same local clock
        // reading.
        var now = DateTime.Now;
        await using (var db = factory.CreateDbContext())
        {
            // Dropping and recreating the database gives every run an empty schema, so rows from
            // earlier runs cannot change the counts.
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.test", NetBiosName = "CORP", Region = "us-east-1", AutoChange = true, HPU = 80, HMU = 90, LPU = 10, LMU = 20
            });
            // One hot evaluation short of the threshold; the second had a recommendation two days ago.
            db.DirectoryWorkspaces.AddRange(
                new DirectoryWorkspace { WorkSpId = "ws-hot", ComputerName = "WSAMZN-HOT", Username = "alice", ComputeTypeName = "STANDARD", AlertCount = 24 },
                new DirectoryWorkspace { WorkSpId = "ws-cool", ComputerName = "WSAMZN-COOL", Username = "bob", ComputeTypeName = "STANDARD", AlertCount = 24,
                    AutoChangeAlertTime = now.AddDays(-2) });
            await db.SaveChangesAsync();
        }

        var statsQueue = new BatchingChannelQueue<Stat>();
        var postProcessingQueue = new StatsPostProcessingQueue();
        var api = new StatsUpdateQueue(statsQueue);
        foreach (var name in new[] { "WSAMZN-HOT", "WSAMZN-COOL" })
        {
            // Three stats per computer, a minute apart, give six stats in total. As the queue
            // count below shows, they still make only one evaluation per workspace.
            for (var i = 0; i < 3; i++)
            {
                await api.EnqueueAsync(new Stat { ComputeTypeName = name, Updatetime = now.AddMinutes(-i), ProcessorInUse = 95, MemoryInUse = 40 });
            }
        }

        await Drain(new StatsQueueWorker(statsQueue, factory, postProcessingQueue));
        // There is one post-processing entry per computer, not one per stat.
        Assert.Equal(2, postProcessingQueue.Count);
        // The post-processing worker resolves IStatService from a scope it creates, so a provider
        // holding only that registration is enough.
        var statService = new ServiceCollection().AddScoped<IStatService>(_ => new StatService(factory)).BuildServiceProvider();
        await Drain(new StatsPostProcessingQueueWorker(postProcessingQueue, factory, new ComputeRecommendationPolicy(), statService.GetRequiredService<IServiceScopeFactory>()));

        await using var read = factory.CreateDbContext();
        Assert.Equal(6, await read.Stats.CountAsync());
        var hot = await read.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == "ws-hot");
        // The alert count went from 24 to 25, reached the point and was reset to 0. AP and AM take
        // the stats' 95 and 40.
        Assert.Equal((0, "PERFORMANCE", true, 95d, 40d), (hot.AlertCount, hot.ChangeTypeTo, hot.AutoChangePending, hot.AP, hot.AM));
        Assert.True(hot.AutoChangeAlertTime >= now);

        // Inside the seven-day cooldown the breach is recorded and the streak restarts, but nothing is recommended.
        var cool = await read.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == "ws-cool");
        Assert.Equal((0, null, false), (cool.AlertCount, cool.ChangeTypeTo, cool.AutoChangePending));
        // The alert time still holds the seeded value from two days back, because no new
        // recommendation was made.
        Assert.True(cool.AutoChangeAlertTime < now);
        var alerts = await read.ComputeAlerts.OrderBy(x => x.WorkSpace).Select(x => new { x.WorkSpace, x.EventCount }).ToListAsync();
        // Both streaks gained exactly one event (24 plus 1), whether or not a recommendation
        // followed.
        Assert.Equal(new[] { ("ws-cool", 25), ("ws-hot", 25) }, alerts.Select(x => (x.WorkSpace, x.EventCount)));
    }
}
