/*
 * Reads and writes pooled-workspace data: daily session peaks and next-week predictions, pool
 * users, pool history, per-instance stats and process samples, session logs, and resource alerts.
 * Every public method except GetSessionPrice creates its own context from _contextFactory and
 * disposes it when the method ends; GetSessionPrice works on the caller's context. Stored peaks
 * come from GetPreviousSessionCounts, while predictions are built from recent raw sessions via
 * PeakConcurrentSessions and PredictionEngineML. Alerts run three table-valued SQL functions per
 * pool and threshold, and danger results take precedence over warnings for the same user and alert
 * type.
 */
using Microsoft.EntityFrameworkCore;
using Amazon.EC2.Model;
using Amazon.ResourceGroupsTaggingAPI;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Identity;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using NodaTime;
using Services.AmazonWsm;
using Amazon.RDS;

using Amazon.Pricing;
using Amazon.WorkSpaces;
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Microsoft.Data.SqlClient;
using Models.SessionPrediction;

namespace Services;

public partial class WorkspacesPooledService : IWorkspacesPooledService
{
    public async Task CreatePeakSessionCount(string pool, int days)
    {
        var sessionData = await GetPreviousSessionCounts(pool, days);

        using var db = _contextFactory.CreateDbContext();

        var peaksToAdd = new List<WorkspacePoolSessionPeak>();
        foreach (var item in sessionData)
        {
            // Each date costs one lookup query. Only dates with no stored row for this pool are
            // queued, so rerunning over overlapping days adds no second row for a stored date, and
            // stored counts are left unchanged even if the new count differs.
            var currentPool =
                await db.WorkspacesPoolSessionPeakCount.FirstOrDefaultAsync(x => x.PoolId == pool && x.Date == item.Date);
            if (currentPool == null)
            {
                peaksToAdd.Add(new WorkspacePoolSessionPeak
                {
                    PoolId = pool,
                    Date = item.Date,
                    Count = item.Count
                });
            }
        }

        await db.WorkspacesPoolSessionPeakCount.AddRangeAsync(peaksToAdd);
        await db.SaveChangesAsync();
    }

    public async Task<List<SessionCount>> GetPredictedSessionCounts(string poolId, int numberOfDays)
    {
        using var db = _contextFactory.CreateDbContext();

        // Loads sessions whose start date lies between 90 days before today and today, both
        // inclusive, and GetPeaks reduces them to entries carrying a Date and a Count.
        var sessionCounts = new PeakConcurrentSessions(await db.WorkspacesPoolSessions
                .Where(x => x.AwsPoolId == poolId &&
                            x.StartTime.Date >= DateTime.Today.AddDays(-90) &&
                            x.StartTime.Date <= DateTime.Today).ToListAsync()
        ).GetPeaks();

        // With no peaks there is nothing to train on, so an empty list is returned without calling
        // the prediction engine.
        if (!sessionCounts.Any())
        {
            return new List<SessionCount>();
        }

        // The peaks are copied into TrainingSessionCount records in date order, and whatever
        // PredictNextWeek yields is returned.
        return new PredictionEngineML(sessionCounts.Select(x => new TrainingSessionCount()
        {
            Date = x.Date,
            Count= x.Count
        }).OrderBy(x => x.Date).ToList()).PredictNextWeek();
    }

    public async Task<List<WorkspacePoolSessionPeak>> GetSessionPeaks(string poolId, int days)
    {
        using var db = _contextFactory.CreateDbContext();

        // Compares the stored Date with today minus days, so days = 7 returns peaks dated from
        // seven days ago onward, together with any rows dated after today.
        return await db.WorkspacesPoolSessionPeakCount
            .Where(x => x.PoolId == poolId && x.Date >= DateTime.Today.AddDays(-days)).ToListAsync();
    }

    /// <summary>
    /// Returns the id of a pricing row, not a price. It loads the pool by database id, asks the
    /// WorkSpaces API in the pool's account and region for the pool's bundle, and then matches
    /// pricing on compute type name, region, BYOL flag and a usage type containing "Pools". It
    /// returns null when the pool, the bundle or a matching pricing row is missing.
    /// </summary>
    public async Task<int?> GetSessionPrice(WsmContext db, int poolId)
    {
        var pool = await db.WorkspacePools.FirstOrDefaultAsync(x => x.Id == poolId);
        if (pool != null)
        {
            var client = await _amazonClientFactory.CreateWorkSpacesClient(pool.Account, pool.Region);
            var request = new DescribeWorkspaceBundlesRequest()
            {
                BundleIds = new List<string>() { pool.BundleId }
            };
            var result = await client.DescribeWorkspaceBundlesAsync(request);
            if (result.Bundles != null && result.Bundles.Any())
            {
                var bundle = result.Bundles.FirstOrDefault();
                var computeType = bundle.ComputeType.Name.Value;
                // BYOL is true when either the bundle description or its name contains "BYOL" in
                // any letter case. For example, a bundle named "Standard byol" matches only
                // pricing rows with Byol set.
                var byolEnabled = bundle.Description.Contains("BYOL", StringComparison.OrdinalIgnoreCase) || bundle.Name.Contains("BYOL", StringComparison.OrdinalIgnoreCase);
                
                // There is no ordering, so if several pricing rows match, the database decides
                // which one's id is returned.
                return (await db.WorkSpacePricing.FirstOrDefaultAsync(x => EF.Functions.Like(x.UsageType, "%Pools%") &&
                                                                           x.BundleName == computeType &&
                                                                           x.Region == pool.Region && x.Byol == byolEnabled))?.Id;
            }
        }

        return null;
    }

    public async Task<List<WorkspacesPoolUser>> GetUsers()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacesPoolUser.OrderBy(x => x.Firstname).ThenBy(x => x.Surname).ThenBy(x=>x.Username).ToListAsync();

    }

    public async Task<WorkspacesPoolUser> GetUser(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        // Returns null when no user has this id.
        return await db.WorkspacesPoolUser.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<WorkspacesPoolUser> UpdateUser(WorkspacesPoolUser request)
    {
        using var db = _contextFactory.CreateDbContext();
        // Marking the detached entity Modified makes SaveChanges update every mapped column from
        // request. Any field the caller left unset therefore overwrites the stored value, and an
        // Id with no row makes EF Core throw a concurrency exception.
        db.Entry(request).State = EntityState.Modified;
        await db.SaveChangesAsync();
        return request;
    }

    public async Task<List<WorkSpacePoolHistory>> GetPoolHistory(int poolId, DateTime periodStart, DateTime periodEnd)
    {
        using var db = _contextFactory.CreateDbContext();
        // Only the date part of each history Date is compared. A periodStart with a time after
        // midnight drops rows from its own day, while a periodEnd with a time of day still
        // includes its day.
        return await db.WorkspacePoolHistory.AsNoTracking()
            .Where(x => x.PoolId == poolId && x.Date.Date >= periodStart && x.Date.Date <= periodEnd).ToListAsync();
    }

    public async Task<List<Stat>> GetInstanceStats(string instanceId, string userId, DateTime? date)
    {
        using var db = _contextFactory.CreateDbContext();
        // A missing date means today. Because only the stored time is truncated, a date that
        // carries a time of day matches no rows.
        var statDate = date ?? DateTime.Today;
        IQueryable<Stat> statistics = db.Stats.Where(x => x.Updatetime.Date == statDate);
        // Null or empty filters are skipped, so with both empty every stat for the day is
        // returned.
        if (!string.IsNullOrEmpty(instanceId))
        {
            statistics = statistics.Where(x => x.InstanceId == instanceId);
        }

        if (!string.IsNullOrEmpty(userId))
        {
            statistics = statistics.Where(x => x.Username == userId);
        }

        return await statistics.AsNoTracking().ToListAsync();
    }

    public async Task<List<WorkSpaceProcess>> GetWorkspaceProcessForDate(string instanceId, string userId,
        DateTime date)
    {
        using var db = _contextFactory.CreateDbContext();
        // Here date.Date is used, so any time of day passed in is ignored. The instance and user
        // must match exactly.
        return await db.WorkspaceProcesses
            .Where(x => x.InstanceId == instanceId && x.Username == userId && x.CreatedDate.Date == date.Date)
            .ToListAsync();
    }

    public async Task<List<Stat>> GetProcessHistory(string instanceId, string userId, string processName, DateTime from)
    {
       
        using var db = _contextFactory.CreateDbContext();

        // The window is half-open: with from at 08:00, samples from 08:00 up to, but not
        // including, 08:00 the next day are returned.
        var to = from.AddHours(24);

        // Process samples are projected into Stat objects, oldest first, with only processor,
        // memory and time set.
        var results = await db.WorkspaceProcesses
            .Where(x => x.InstanceId == instanceId && x.Username == userId && x.ProcessName == processName
                                                   && x.CreatedDate >= from && x.CreatedDate < to).OrderBy(x => x.CreatedDate)
            .Select(
                x => new Stat() {ProcessorInUse = x.ProcessorUsage, MemoryInUse = x.MemoryUsage, Updatetime = x.CreatedDate}).ToListAsync();

        return results;
    }

    public async Task<WsmPaginatedResponse<WorkspacePoolLogDto>> GetFilteredOrderedWorkspacePoolLogList(
        WorkSpacesPoolLogRequest request)
    {
        using var db = _contextFactory.CreateDbContext();

        var results = new WsmPaginatedResponse<WorkspacePoolLogDto>();

        var logs = await GetPoolSessionLogs(request);

        results.Result = logs.ToList();

        // The page data comes from GetPoolSessionLogs, while the total count is queried separately with
        // the same request.
        var count = _GetWorkspacePoolLogCount(db, request);

        // The count query runs after the page rows have been fetched, on this method's own
        // context.
        results.TotalRecords = await count;

        // PageNumber and RecordsDisplayed are copied from the request, not worked out from the
        // data.
        results.PageNumber = request.PageNumber;

        results.RecordsDisplayed = request.RecordsDisplayed;

        return results;
    }

    /// <summary>
    /// Counts the pool sessions GetPoolSessionLogs returns for the same request: the same pool and
    /// DateFrom filters, applied only when set.
    /// </summary>
    private static Task<int> _GetWorkspacePoolLogCount(WsmContext db, WorkSpacesPoolLogRequest request)
    {
        IQueryable<WorkspacePoolSessionInfo> query = db.WorkspacesPoolSessions;
        if (request.Filter?.PoolId is not null)
            query = query.Where(x => x.PoolId == request.Filter.PoolId.Value);
        if (request.Filter?.DateFrom is not null)
            query = query.Where(x => x.StartTime >= request.Filter.DateFrom.Value);
        return query.CountAsync();
    }

    public async Task<List<WorkspacePoolLogDto>> GetWorkspacePoolLogsForExport(WorkSpacesPoolLogRequest request)
    {
        using var db = _contextFactory.CreateDbContext();

        // Returns the rows GetPoolSessionLogs yields for the request as a list, without the total
        // count and page fields that the paginated method adds.
        var results = (await GetPoolSessionLogs(request)).ToList();

        return results;
    }

    public async Task<WorkSpacePoolsAlertContainer> GetWorkSpacePoolsAlerts()
    {
        using var db = _contextFactory.CreateDbContext();

        var result = new WorkSpacePoolsAlertContainer()
        {
            Pools = new List<WorkSpacePoolContainer>()
        };

        // Only the first settings row is read. If there is no row, or neither threshold is set,
        // the container comes back with an empty Pools list.
        var customSettings = await db.CustomSettings.FirstOrDefaultAsync();
        if (customSettings != null && (customSettings.PoolsVolumeWarningThreshold.HasValue ||
            customSettings.PoolsVolumeDangerThreshold.HasValue))
        {
            var pools = await db.WorkspacePools.ToListAsync();

            foreach (var pool in pools)
            {
                // Each pool runs GetPoolAlerts once per configured threshold, which means up to
                // six SQL function calls per pool.
                var warningAlerts = customSettings.PoolsVolumeWarningThreshold.HasValue
                    ? await GetPoolAlerts(pool.PoolId, customSettings.PoolsVolumeWarningThreshold.Value, db)
                    : new List<WorkSpacePoolAlert>();
                var dangerAlerts = customSettings.PoolsVolumeDangerThreshold.HasValue
                    ? await GetPoolAlerts(pool.PoolId, customSettings.PoolsVolumeDangerThreshold.Value, db)
                    : new List<WorkSpacePoolAlert>();

                // Drops warnings whose user and alert type already appear among the danger alerts.
                // A user with both a memory warning and a memory danger alert is listed only under
                // Danger, and a volume warning for that user stays if there is no volume danger.
                warningAlerts = warningAlerts.Where(w =>
                    !dangerAlerts.Any(d => d.UserId == w.UserId && d.AlertType == w.AlertType)).ToList();

                var alertContainer = new WorkSpacePoolContainer()
                {
                    PoolId = pool.PoolId,
                    Warnings = warningAlerts,
                    Danger = dangerAlerts
                };

                result.Pools.Add(alertContainer);
            }
        }


        return result;
    }

    /// <summary>
    /// Runs three table-valued functions with the same pool id and threshold and tags their rows as
    /// Volume, Memory and Processor, in that order. The list is empty when none of the functions
    /// returns a row.
    /// </summary>
    private async Task<List<WorkSpacePoolAlert>> GetPoolAlerts(string poolId, double volumeThreshold,
        WsmContext db)
    {
        var alertList = new List<WorkSpacePoolAlert>();
        var query = "SELECT * FROM [dbo].[UserDataVolumeThresholdCount]" +
                    "(@PoolId, @Threshold)";
        // The one parameter array is reused for all three queries, and the values are passed as
        // SQL parameters rather than concatenated into the text.
        var parameters = new[]
        {
            new SqlParameter("@PoolId", poolId),
            new SqlParameter("@Threshold", volumeThreshold)
        };

        var volumeResults = await db.Database
            .SqlQueryRaw<AlertResult>(query, parameters)
            .ToListAsync();


        query = "SELECT * FROM [dbo].[GetUserMemoryUsageWithThresholdCount]" +
                "(@PoolId, @Threshold)";
        var memoryResults = await db.Database
            .SqlQueryRaw<AlertResult>(query, parameters)
            .ToListAsync();

        query = "SELECT * FROM [dbo].[GetUserProcessorUsageWithThresholdCount]" +
                "(@PoolId, @Threshold)";
        var processorResults = await db.Database
            .SqlQueryRaw<AlertResult>(query, parameters)
            .ToListAsync();

        volumeResults.ForEach(c =>
        {
            var workspacePoolAlert = new WorkSpacePoolAlert
            {
                Result = c.Result,
                UserId = c.UserId,
                AlertType = AlertType.Volume
            };
            alertList.Add(workspacePoolAlert);
        });

        memoryResults.ForEach(c =>
        {
            var workspacePoolAlert = new WorkSpacePoolAlert
            {
                Result = c.Result,
                UserId = c.UserId,
                AlertType = AlertType.Memory
            };
            alertList.Add(workspacePoolAlert);
        });

        processorResults.ForEach(c =>
        {
            var workspacePoolAlert = new WorkSpacePoolAlert
            {
                Result = c.Result,
                UserId = c.UserId,
                AlertType = AlertType.Processor
            };
            alertList.Add(workspacePoolAlert);
        });

        return alertList;
    }

    public async Task<int> GetUniquePoolSessionCount(DateTime date)
    {
        using var db = _contextFactory.CreateDbContext();

        // Counts distinct user ids among sessions that started on the calendar day of date, so a
        // user with three sessions that day counts once. Any time of day in date is ignored.
        return await db.WorkspacesPoolSessions.Where(x => x.StartTime.Date == date.Date).Select(x => x.UserId)
            .Distinct().CountAsync();
    }
        
}
