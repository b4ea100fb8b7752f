/*
 * Decides whether a non-critical Hangfire job should be skipped by comparing the length of a named
 * Hangfire queue with a threshold from the portal configuration. ShouldSkip reads the first
 * configuration row and returns early when shedding is off. Otherwise it calls GetQueueDepth,
 * which asks the Hangfire monitoring API for the queue and treats any failure as an empty queue.
 */
using Microsoft.EntityFrameworkCore;
using Hangfire;
using Models.Context;
using Models;

namespace Services;

public class BackgroundLoadGuardService : IBackgroundLoadGuardService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly ILoggingService _loggingService;

    public BackgroundLoadGuardService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
    {
        _contextFactory = contextFactory;
        _loggingService = loggingService;
    }

    public bool ShouldSkip(string jobName, bool isCritical = false, string queueName = "default")
    {
        // Critical jobs are never skipped, and they return before the database is opened.
        if (isCritical) return false;

        using var context = _contextFactory.CreateDbContext();
        var config = context.PortalConfiguration.FirstOrDefault();

        if (config == null || !config.EnableBackgroundLoadShedding) return false;

        int threshold = config.BackgroundQueueDepthThreshold;
        // A threshold of zero or below turns shedding off even when EnableBackgroundLoadShedding
        // is set.
        if (threshold <= 0) return false;

        long depth = GetQueueDepth(queueName);
        
        // The comparison is strictly greater than: with a threshold of 50, a depth of 50 still
        // runs and a depth of 51 is skipped and logged as a warning.
        if (depth > threshold)
        {
            _loggingService.CreateLog("Skipping Job", $"Skipping job '{jobName}' due to high background load. Current queue depth: {depth}, Threshold: {threshold}", "", "", "Hangfire", LoggingSeverity.Warning, "BackgroundLoadGuardService", "ShouldSkip");
            return true;
        }

        return false;
    }

    public long GetQueueDepth(string queueName = "default")
    {
        try
        {
            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            // Queue names are matched ignoring case, and a queue that is not found counts as depth
            // 0.
            var queue = monitoringApi.Queues()
                .FirstOrDefault(q => string.Equals(q.Name, queueName, StringComparison.OrdinalIgnoreCase));

            return queue?.Length ?? 0;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error fetching hangfire queue {queueName}", "BackgroundLoadGuardService", "GetQueueDepth", LoggingSeverity.Error, ex);
            // Because errors return 0, ShouldSkip lets the job run when the queue depth cannot be
            // read.
            return 0;
        }
    }
}
