/*
 * Copies Amazon WorkSpaces pool and pool-session data from the stored AWS accounts and regions
 * into the local database, and builds reports from the stored rows. UpdatePools inserts or
 * refreshes a row for each pool and adds a history snapshot for each pool that already had a row.
 * UpdatePoolSessionData runs UpdatePools first. It then gathers the live sessions, closes stored
 * sessions that are no longer live, and inserts sessions it has not seen before. The read methods
 * turn the pool, snapshot and session rows into monthly calendars, daily totals and per-day usage.
 * Each method opens its own context from the factory, so no tracked entities carry over between
 * calls.
 */
#region

using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;

#endregion

namespace Services;

public partial class WorkspacesPooledService : IWorkspacesPooledService
{
    /// <summary>
    /// Builds a WorkSpaces client for a given account id and region system name. Every call to AWS
    /// in this class goes through a client it creates.
    /// </summary>
    private readonly IAmazonClientFactory _amazonClientFactory;
    /// <summary>
    /// Each method creates and disposes its own context from this factory instead of keeping one
    /// context on the service.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    /// <summary>
    /// Used only by UpdatePools, to record a failure for one account and region pair without
    /// stopping the rest.
    /// </summary>
    private readonly ILoggingService _loggingService;

    public WorkspacesPooledService(IAmazonClientFactory amazonClientFactory, IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService)
    {
        _amazonClientFactory = amazonClientFactory;
        _contextFactory = contextFactory;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Walks every pair of stored account and stored region, reading all pages of pools for each
    /// pair. For each pool it either adds a new row, or updates the existing row and appends a
    /// WorkSpacePoolHistory snapshot.
    /// </summary>
    public async Task UpdatePools()
    {
        using var db = _contextFactory.CreateDbContext();
        // Both lists are loaded in full, so the loops below make one client and one paged scan for
        // each account and region combination. For example, 3 accounts and 4 regions make 12
        // scans.
        var awsAccounts = await db.AWSAccounts.ToListAsync();
        var regions = await db.Regions.ToListAsync();
        foreach (var account in awsAccounts)
        foreach (var region in regions)
            try
            {
                // Client creation sits inside the try, so a pair whose client or calls fail is
                // logged and the loop moves on to the next pair.
                var workspaceClient = await _amazonClientFactory.CreateWorkSpacesClient(account.AccountId, region.SystemName);
                var poolRequest = new DescribeWorkspacesPoolsRequest();
                do
                {
                var poolResponse = await workspaceClient.DescribeWorkspacesPoolsAsync(poolRequest);
                // The token is copied before the empty-page check. The continue below jumps to the
                // do-while condition, so an empty page still moves on to the next page instead of
                // ending the scan early.
                poolRequest.NextToken = poolResponse.NextToken;
                // A page with no pools returned is skipped.
                if (poolResponse.WorkspacesPools is null or { Count: 0 })
                    continue;
                var test = poolResponse.WorkspacesPools
                                       .Select(x => new WorkSpacePool
                                                    {
                                                        PoolId = x.PoolId,
                                                        PoolName = x.PoolName,
                                                        Region = region.SystemName,
                                                        Account = account.AccountId,
                                                        State = x.State.Value,
                                                        BundleId = x.BundleId,
                                                        ActiveUserSessions = x.CapacityStatus.ActiveUserSessions.GetValueOrDefault(),
                                                        ActualUserSessions = x.CapacityStatus.ActualUserSessions.GetValueOrDefault(),
                                                        AvailableUserSessions = x.CapacityStatus.AvailableUserSessions.GetValueOrDefault(),
                                                        DesiredUserSessions = x.CapacityStatus.DesiredUserSessions.GetValueOrDefault(),
                                                        DisconnectTimeoutInSeconds = x.TimeoutSettings.DisconnectTimeoutInSeconds.GetValueOrDefault(),
                                                        IdleDisconnectTimeoutInSeconds = x.TimeoutSettings.IdleDisconnectTimeoutInSeconds.GetValueOrDefault(),
                                                        MaxUserDurationInSeconds = x.TimeoutSettings.MaxUserDurationInSeconds.GetValueOrDefault()
                                                    })
                                       .ToList();
                // The loop works on the raw AWS pool objects, so the fields written below come
                // straight from the API response.
                foreach (var pool in poolResponse.WorkspacesPools)
                {
                    // The lookup uses only the AWS PoolId and does not filter by account or
                    // region. It queries the database, not entities added earlier in this run.
                    var dbPool = await db.WorkspacePools.FirstOrDefaultAsync(x => x.PoolId == pool.PoolId);
                    if (dbPool is null)
                    {
                        // A pool seen for the first time gets a full row, including CreatedAt,
                        // PoolArn and DirectoryId, which the update branch below never changes.
                        dbPool = new WorkSpacePool
                                 {
                                     PoolId = pool.PoolId,
                                     PoolName = pool.PoolName,
                                     Region = region.SystemName,
                                     Account = account.AccountId,
                                     State = pool.State.Value,
                                     BundleId = pool.BundleId,
                                     CreatedAt = pool.CreatedAt.GetValueOrDefault(),
                                     LastUpdated = DateTime.Now,
                                     Description = pool.Description,
                                     DirectoryId = pool.DirectoryId,
                                     PoolArn = pool.PoolArn,
                                     ActiveUserSessions = pool.CapacityStatus.ActiveUserSessions.GetValueOrDefault(),
                                     ActualUserSessions = pool.CapacityStatus.ActualUserSessions.GetValueOrDefault(),
                                     AvailableUserSessions = pool.CapacityStatus.AvailableUserSessions.GetValueOrDefault(),
                                     DesiredUserSessions = pool.CapacityStatus.DesiredUserSessions.GetValueOrDefault(),
                                     DisconnectTimeoutInSeconds = pool.TimeoutSettings.DisconnectTimeoutInSeconds.GetValueOrDefault(),
                                     IdleDisconnectTimeoutInSeconds = pool.TimeoutSettings.IdleDisconnectTimeoutInSeconds.GetValueOrDefault(),
                                     MaxUserDurationInSeconds = pool.TimeoutSettings.MaxUserDurationInSeconds.GetValueOrDefault()
                                 };
                        db.WorkspacePools.Add(dbPool);
                        // A new pool gets no history snapshot on this pass, because its database
                        // Id is not assigned until SaveChangesAsync runs. Its first snapshot comes
                        // on the next run.
                        continue;
                    }

                    // Only the name, state, description, capacity and timeout fields are
                    // refreshed. Region, Account, BundleId, CreatedAt, DirectoryId and PoolArn
                    // keep the values stored when the row was created.
                    dbPool.LastUpdated = DateTime.Now;
                    dbPool.PoolName = pool.PoolName;
                    dbPool.State = pool.State;
                    dbPool.Description = pool.Description;
                    dbPool.ActiveUserSessions = pool.CapacityStatus.ActiveUserSessions.GetValueOrDefault();
                    dbPool.ActualUserSessions = pool.CapacityStatus.ActualUserSessions.GetValueOrDefault();
                    dbPool.AvailableUserSessions = pool.CapacityStatus.AvailableUserSessions.GetValueOrDefault();
                    dbPool.DesiredUserSessions = pool.CapacityStatus.DesiredUserSessions.GetValueOrDefault();
                    dbPool.DisconnectTimeoutInSeconds = pool.TimeoutSettings.DisconnectTimeoutInSeconds.GetValueOrDefault();
                    dbPool.IdleDisconnectTimeoutInSeconds = pool.TimeoutSettings.IdleDisconnectTimeoutInSeconds.GetValueOrDefault();
                    dbPool.MaxUserDurationInSeconds = pool.TimeoutSettings.MaxUserDurationInSeconds.GetValueOrDefault();
                    // The snapshot refers to the pool by its local integer Id, not the AWS PoolId.
                    // The reporting methods below join on that key.
                    var historyEntry = new WorkSpacePoolHistory
                                       {
                                           PoolId = dbPool.Id,
                                           Date = DateTime.Now,
                                           State = pool.State.Value,
                                           ActiveUserSessions = pool.CapacityStatus.ActiveUserSessions.GetValueOrDefault(),
                                           ActualUserSessions = pool.CapacityStatus.ActualUserSessions.GetValueOrDefault(),
                                           AvailableUserSessions = pool.CapacityStatus.AvailableUserSessions.GetValueOrDefault(),
                                           DesiredUserSessions = pool.CapacityStatus.DesiredUserSessions.GetValueOrDefault(),
                                           DisconnectTimeoutInSeconds = pool.TimeoutSettings.DisconnectTimeoutInSeconds.GetValueOrDefault(),
                                           IdleDisconnectTimeoutInSeconds = pool.TimeoutSettings.IdleDisconnectTimeoutInSeconds.GetValueOrDefault(),
                                           MaxUserDurationInSeconds = pool.TimeoutSettings.MaxUserDurationInSeconds.GetValueOrDefault()
                                       };
                    db.WorkspacePoolHistory.Add(historyEntry);
                }
                } while (!string.IsNullOrEmpty(poolRequest.NextToken));

                // Changes are saved once for each account and region pair, after all pages have
                // been read. A failure in the middle of the pages therefore skips this save for
                // the pair.
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so UpdatePools itself does not throw for
                // a failing pair.
                _loggingService.CreateErrorLog("Error fetching WorkSpace Pools", "WorkspacesPooledService", "UpdatePools", LoggingSeverity.Error, ex);
            }
    }

    /// <summary>
    /// This overload looks a pool up by its AWS PoolId string and returns null when no row matches.
    /// </summary>
    public async Task<WorkSpacePool?> GetPool(string poolId)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacePools.FirstOrDefaultAsync(x => x.PoolId == poolId);
    }

    /// <summary>
    /// This overload looks a pool up by its local integer key and returns null when no row matches.
    /// </summary>
    public async Task<WorkSpacePool?> GetPool(int poolId)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacePools.FirstOrDefaultAsync(x => x.Id == poolId);
    }

    /// <summary>
    /// Returns the pool's current figures plus one history entry for each calendar day of the given
    /// month. Days without a snapshot get an empty WorkSpacePoolHistory, so the list always has as
    /// many entries as the month has days. The method returns null when no pool has this Id.
    /// </summary>
    public async Task<WorkspacePoolDto?> GetPool(int poolId, int year, int month)
    {
        await using var db = _contextFactory.CreateDbContext();
        var pool = await db.WorkspacePools.FirstOrDefaultAsync(x => x.Id == poolId);
        if (pool is null)
            return null;
        var dto = new WorkspacePoolDto
                  {
                      Id = pool.Id,
                      Name = pool.PoolName,
                      PoolId = pool.PoolId,
                      Account = pool.Account,
                      Region = pool.Region,
                      State = pool.State,
                      ActiveUserSessions = pool.ActiveUserSessions,
                      ActualUserSessions = pool.ActualUserSessions,
                      AvailableUserSessions = pool.AvailableUserSessions,
                      DesiredUserSessions = pool.DesiredUserSessions,
                      BundleId = pool.BundleId
                  };
        // currentDate stays fixed at the first day of the month, while date below walks forward
        // one day at a time as the key cursor.
        var currentDate = new DateTime(year: year, month: month, day: 1, 0, 0, 0);
        var date = new DateTime(year: year, month: month, day: 1, 0, 0, 0);
        var history = new Dictionary<string, WorkSpacePoolHistory>();
        // The loop fills one key per day in the form yyyy-MM-dd. A 30-day month gives 30 keys, and
        // February gives 28 or 29.
        while (date < currentDate.AddMonths(1))
        {
            history[date.ToString("yyyy-MM-dd")] = new WorkSpacePoolHistory();
            date = date.AddDays(1);
        }

        // The snapshots come oldest first, so when a day has several snapshots each one overwrites
        // the last. The latest snapshot of the day is the one kept. DateString has to match the
        // yyyy-MM-dd key form, or an item is added under an extra key instead of replacing a day.
        var historyItems = await GetHistoryItemsForPool(poolId: poolId, date: currentDate);
        foreach (var historyItem in historyItems)
            history[historyItem.DateString] = historyItem;
        // The values are taken in the order the keys were added, which is calendar-day order.
        dto.WorkSpaceHistory = history.Select(x => x.Value)
                                      .ToList();
        return dto;
    }

    /// <summary>
    /// The pool's history snapshots in the month that starts at date, oldest first, so a day's
    /// latest snapshot comes last.
    /// </summary>
    private async Task<List<WorkSpacePoolHistory>> GetHistoryItemsForPool(int poolId, DateTime date)
    {
        await using var db = _contextFactory.CreateDbContext();
        // The range is half-open: it starts at midnight on the first day and stops before the
        // first instant of the next month.
        return await db.WorkspacePoolHistory.AsNoTracking()
                       .Where(x => x.PoolId == poolId && x.Date >= date && x.Date < date.AddMonths(1))
                       .OrderBy(x => x.Date)
                       .ToListAsync();
    }

    /// <summary>
    /// Builds the monthly overview across all pools from their history snapshots. It returns daily
    /// session totals, a session-weighted average of MaxUserDurationInSeconds, a grand total of
    /// sessions, and the pools that had sessions.
    /// </summary>
    public async Task<WorkspacesPoolsOverview> GetPools(int year, int month)
    {
        var currentDate = new DateTime(year: year, month: month, day: 1, 0, 0, 0);
        await using var db = _contextFactory.CreateDbContext();
        // Rows for one account value are left out of this list. Their snapshots still add to the
        // totals below, but those pools are never listed as active.
        var pools = await db.WorkspacePools.Include(x=>x.Tag)
                            .Where(x=>x.Account != "000000000000")
                            .OrderBy(x => x.PoolName)
                            .ToListAsync();
        // The upper bound uses <=, so a snapshot taken exactly at midnight on the first day of the
        // next month is included. Snapshots are read newest first.
        var historyItems = await db.WorkspacePoolHistory.AsNoTracking()
                                   .Include(x => x.Pool)
                                   .Where(x => x.Date >= currentDate && x.Date <= currentDate.AddMonths(1))
                                   .OrderByDescending(x => x.Date)
                                   .ToListAsync();
        var result = new WorkspacesPoolsOverview();
        var activePools = new List<WorkSpacePool>();
        // GroupBy keeps the order in which each key first appears, so with the newest-first
        // ordering the DailyTotals come out newest day first.
        foreach (var group in historyItems.GroupBy(x => x.DateString))
        {
            var dailyTotal = new WorkSpacePoolDailyTotal();
            dailyTotal.Date = group.Key;
            foreach (var item in group)
            {
                // Snapshots with no actual sessions do not add to the totals and do not mark their
                // pool as active.
                if(item.ActualUserSessions == 0)
                    continue;
                dailyTotal.Sessions += item.ActualUserSessions;
                // Each snapshot's timeout is weighted by its session count. For example, snapshots
                // of 3 sessions at 3600 and 1 session at 7200 give a DurationSum of 18000 and a
                // DurationCount of 4.
                dailyTotal.DurationSum += item.ActualUserSessions * item.MaxUserDurationInSeconds;
                dailyTotal.DurationCount += item.ActualUserSessions;
                // The lookup is made against the filtered pools list, so a snapshot from an
                // excluded account finds no pool here and is counted but not listed.
                var pool = pools.FirstOrDefault(x => x.Id == item.PoolId);
                if (pool is null)
                    continue;
                // Active pools are kept in the order first met in the newest-first scan, not the
                // PoolName order of the pools list.
                if (activePools.Contains(pool) is false)
                    activePools.Add(pool);
            }

            result.DailyTotals.Add(dailyTotal);
        }

       
        result.Pools = activePools;
        // This is the weighted mean over the whole month. With the figures above, 18000 / 4 gives
        // 4500. When no snapshot had sessions, the guard returns 0 instead of dividing by zero.
        result.DailyAverageUsersTotal = result.DailyTotals.Sum(x => x.DurationCount) == 0
                                            ? 0
                                            : Convert.ToInt32((double)result.DailyTotals.Sum(x => x.DurationSum) / result.DailyTotals.Sum(x => x.DurationCount));
        // Each snapshot's session count is summed, so a session that shows up in several snapshots
        // is counted once per snapshot.
        result.OverallTotal = result.DailyTotals.Sum(x => x.Sessions);
        return result;
    }

    /// <summary>
    /// Summarises one pool's stored sessions for a month, one entry per start day, giving the
    /// count, the longest duration and the mean duration in hours.
    /// </summary>
    public async Task<List<WorkSpacePoolUserSessionUsuage>> GetPoolSessionUsage(int year, int month, int poolId)
    {
        await using var db = _contextFactory.CreateDbContext();
        var result = new List<WorkSpacePoolUserSessionUsuage>();
        // Only closed sessions with a positive duration count, so open sessions and sessions of
        // zero length never reach the averages. Grouping is done in memory by the start day.
        foreach (var group in (await db.WorkspacesPoolSessions.AsNoTracking()
                                       .Include(x => x.Pool)
                                       .Where(x => x.StartTime.Year == year
                                                   && x.StartTime.Month == month
                                                   && x.Pool != null
                                                   && x.Pool.Id == poolId
                                                   && x.SessionEndedTime.HasValue
                                                   && x.DurationHours > 0)
                                       .Select(x => new
                                                    {
                                                        x.StartTime,
                                                        x.DurationHours
                                                    })
                                       .ToListAsync())
                     .GroupBy(x => x.StartTime.ToString("yyyy-MM-dd")))
        {
            var item = new WorkSpacePoolUserSessionUsuage();
            item.Date = group.Key;
            item.Sessions = group.Count();
            var totalHours = group.Sum(x => x.DurationHours);
            item.MaxDuration = group.Max(x => x.DurationHours);
            // Each group has at least one row, so Sessions is never zero here. For example,
            // sessions of 1.5 and 0.5 hours give Sessions 2, MaxDuration 1.5 and AverageDuration
            // 1.0.
            item.AverageDuration = totalHours / item.Sessions;
            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Reads the live sessions of one pool straight from AWS and stores nothing. It sends a single
    /// request and does not follow NextToken, so it returns the first page only.
    /// </summary>
    public async Task<List<WorkspacePoolSessionDto>> GetPoolSessions(string id, string account, string region)
    {
        var result = new List<WorkspacePoolSessionDto>();
        var workspaceClient = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
        var poolRequest = new DescribeWorkspacesPoolSessionsRequest { PoolId = id };
        var poolResponse = await workspaceClient.DescribeWorkspacesPoolSessionsAsync(poolRequest);
        // When the response has no session list, the empty result is returned instead of throwing.
        if (poolResponse.Sessions is null)
            return result;
        result = poolResponse.Sessions
                             .Select(x => new WorkspacePoolSessionDto
                                          {
                                              Account = account,
                                              Region = region,
                                              SessionId = x.SessionId,
                                              PoolId = x.PoolId,
                                              InstanceId = x.InstanceId,
                                              UserId = x.UserId,
                                              StartTime = x.StartTime.GetValueOrDefault(),
                                              ExpirationTime = x.ExpirationTime.GetValueOrDefault(),
                                              ConnectionState = x.ConnectionState.Value
                                          })
                             .ToList();
        return result;
    }

    /// <summary>
    /// Returns the count most recently started stored sessions, newest first.
    /// </summary>
    public async Task<List<WorkspacePoolSessionInfo>> GetSessionLogs(int count)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacesPoolSessions
                       .OrderByDescending(x => x.StartTime)
                       .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Because this is an explicit interface implementation, it can only be called through
    /// IWorkspacesPooledService. count is a window in minutes measured back from DateTime.Now, and
    /// the results come newest first.
    /// </summary>
    async Task<List<WorkSpacePoolHistory>> IWorkspacesPooledService.GetLatestPoolHistory(int count)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacePoolHistory
                       .Include(x => x.Pool)
                       .OrderByDescending(x => x.Date)
                       .Where(x => x.Date > DateTime.Now.AddMinutes(-count))
                       .ToListAsync();
    }

    /// <summary>
    /// Returns every snapshot of one pool in the given calendar month, newest first, matching on
    /// the year and month parts of the snapshot date.
    /// </summary>
    public async Task<List<WorkSpacePoolHistory>> GetLatestMonthPoolHistory(int id, int year, int month)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacePoolHistory
                        .Include(x => x.Pool)
                        .OrderByDescending(x => x.Date)
                        .AsNoTracking()
                        .Where(x => x.PoolId == id && x.Date.Year == year && x.Date.Month == month)
                        .ToListAsync();
    }

    /// <summary>
    /// The window covers the 60 minutes from block and includes both ends, so a snapshot exactly at
    /// block plus 60 minutes is in both this block and the next.
    /// </summary>
    public async Task<List<WorkSpacePoolHistory>> GetHourBlockPoolHistory(DateTime block, int poolId)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacePoolHistory
                       .Include(x => x.Pool)
                       .OrderByDescending(x => x.Date)
                       .Where(x => x.PoolId == poolId && x.Date >= block && x.Date <= block.AddMinutes(60))
                       .ToListAsync();
    }

    /// <summary>
    /// Refreshes pools, then brings the stored session rows in line with the live sessions from
    /// AWS. It closes stored open sessions that are no longer live and inserts live sessions that
    /// are not yet stored.
    /// </summary>
    public async Task UpdatePoolSessionData()
    {
        // UpdatePools runs first so that pools created in AWS since the last run already have rows
        // when new sessions are matched to pools further down.
        await UpdatePools();
        using var db = _contextFactory.CreateDbContext();
        var awsAccounts = await db.AWSAccounts.ToListAsync();
        // One region is excluded by name here, although UpdatePools still scans it.
        var regions = await db.Regions.Where(x => x.SystemName != "us-east-2")
                              .ToListAsync();
        // Live sessions from every account, region and pool are collected in memory before the
        // database is touched. Unlike UpdatePools, there is no try here, so a failing call throws
        // before anything below is saved.
        var poolSessions = new List<WorkspacePoolSessionDto>();
        foreach (var account in awsAccounts)
        foreach (var region in regions)
        {
            var workspaceClient = await _amazonClientFactory.CreateWorkSpacesClient(account.AccountId, region.SystemName);
            var poolRequest = new DescribeWorkspacesPoolsRequest();
            do
            {
                var poolResponse = await workspaceClient.DescribeWorkspacesPoolsAsync(poolRequest);
                if (poolResponse.WorkspacesPools is { Count: not 0 })
                {
                    foreach (var pool in poolResponse.WorkspacesPools)
                    {
                        var poolSessionRequest = new DescribeWorkspacesPoolSessionsRequest { PoolId = pool.PoolId };
                        do
                        {
                            var poolSessionResponse = await workspaceClient.DescribeWorkspacesPoolSessionsAsync(poolSessionRequest);
                            // A page with no session list ends the paging for this pool only. The
                            // outer loop then goes on to the next pool.
                            if (poolSessionResponse.Sessions is null)
                                break;
                            var sessions = poolSessionResponse.Sessions
                                                              .Select(x => new WorkspacePoolSessionDto
                                                                           {
                                                                               Account = account.AccountId,
                                                                               Region = region.SystemName,
                                                                               SessionId = x.SessionId,
                                                                               PoolId = x.PoolId,
                                                                               InstanceId = x.InstanceId,
                                                                               UserId = x.UserId,
                                                                               StartTime = x.StartTime.GetValueOrDefault(),
                                                                               ExpirationTime = x.ExpirationTime.GetValueOrDefault(),
                                                                               ConnectionState = x.ConnectionState.Value
                                                                           })
                                                              .ToList();
                            poolSessions.AddRange(sessions);
                            poolSessionRequest.NextToken = poolSessionResponse.NextToken;
                        } while (!string.IsNullOrEmpty(poolSessionRequest.NextToken));
                    }

                }

                poolRequest.NextToken = poolResponse.NextToken;
            } while (!string.IsNullOrEmpty(poolRequest.NextToken));
        }

        /*
         * Code below syncs the local database with the information returned above.
         */
        var openSessions = await db.WorkspacesPoolSessions
                                   .Where(x => !x.SessionEndedTime.HasValue)
                                   .ToListAsync();
        foreach (var openSession in openSessions)
        {
            // The Local set is checked before the database, so a user added earlier in this loop
            // is found again instead of being added a second time for the same username.
            var dbUser = db.WorkspacesPoolUser.Local.FirstOrDefault(x => x.Username == openSession.UserId)
                         ?? await db.WorkspacesPoolUser.FirstOrDefaultAsync(x => x.Username == openSession.UserId);
            var poolUser = dbUser;
            if (poolUser is null)
            {
                poolUser = new WorkspacesPoolUser { Username = openSession.UserId };
                db.WorkspacesPoolUser.Add(poolUser);
            }

            var session = poolSessions.FirstOrDefault(x => x.SessionId == openSession.SessionId);
            // A stored open session that no longer appears among the live sessions is treated as
            // ended at the time of this run. Open sessions that are still live are left unchanged.
            if (session is null)
            {
                openSession.SessionEndedTime = DateTime.Now;
                openSession.ConnectionState = "DISCONNECTED";
                openSession.WorkspacePriceId = await GetSessionPrice(db, openSession.PoolId);
                // The duration runs from StartTime to the moment this sync noticed the session had
                // gone. For example, a start at 09:00 noticed at 11:30 gives 2.5 hours, so how
                // often this method runs sets how accurate the duration is.
                openSession.DurationHours = openSession.SessionEndedTime.Value.Subtract(openSession.StartTime).TotalHours;
            }
        }

        // The close-out changes and new users are saved before new sessions are inserted.
        await db.SaveChangesAsync();
        var dbPools = await db.WorkspacePools.ToListAsync();
        foreach (var poolSession in poolSessions)
        {
            // Only sessions not already stored, whose pool has a row, are inserted. Existing rows keep their stored state
            // and times until the close-out step above.
            var agg = await db.WorkspacesPoolSessions.FirstOrDefaultAsync(x => x.SessionId == poolSession.SessionId);
            // The live session's AWS pool id is turned into the local pool key here. A live
            // session whose pool has no row is not inserted.
            var pool = dbPools.FirstOrDefault(x => x.PoolId == poolSession.PoolId);
            if (agg is null && pool is not null)
            {
                var item = new WorkspacePoolSessionInfo
                           {
                               Account = poolSession.Account,
                               Region = poolSession.Region,
                               SessionId = poolSession.SessionId,
                               AwsPoolId = poolSession.PoolId,
                               PoolId = pool.Id,
                               InstanceId = poolSession.InstanceId,
                               UserId = poolSession.UserId,
                               CreationDate = DateTime.Now,
                               StartTime = poolSession.StartTime,
                               ExpirationTime = poolSession.ExpirationTime,
                               ConnectionState = poolSession.ConnectionState
                           };
                await db.WorkspacesPoolSessions.AddAsync(item);
            }
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Adds the given session rows as they are and saves them in a single call, with no check for
    /// sessions that are already stored.
    /// </summary>
    public async Task AddPoolSessions(List<WorkspacePoolSessionInfo> sessions)
    {
        using var db = _contextFactory.CreateDbContext();
        db.WorkspacesPoolSessions.AddRange(sessions);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Matches on the AWS pool id string. The window starts at midnight numberOfDays days before
    /// today, so passing 7 covers the seven previous days plus today.
    /// </summary>
    public async Task<List<WorkspacePoolSessionPeak>> GetPreviousSessionCounts(string poolId, int numberOfDays)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.WorkspacesPoolSessionPeakCount.Where(x => x.PoolId == poolId && x.Date >= DateTime.Today.AddDays(-numberOfDays))
                       .ToListAsync();
    }
}
