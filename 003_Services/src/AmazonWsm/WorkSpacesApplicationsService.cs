/*
 * Reads AppStream data from two sources. Live fleets, stacks and sessions come from the AWS
 * AppStream API for every enabled account and region, and are held briefly in the memory cache.
 * Stored session history, agent-reported application focus time, crashes, performance samples and
 * activity come from the database. Sessions can be resolved from either a stored row or a live
 * session. Usage, stats and activity are then matched to a session by its instance id, user and
 * time window. Each call opens its own short-lived database context from the factory.
 */
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Fleet = Amazon.AppStream.Model.Fleet;
using Amazon.CloudWatch.Model;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.Pricing;
using Amazon.Pricing.Model;
using Amazon.ResourceGroupsTaggingAPI.Model;
using Models;
using Models.Context;
using Microsoft.AspNetCore.Http;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Services.AmazonWsm;

public partial class WorkSpacesApplicationsService
{
    /// <summary>
    /// Creates a new context per public call, so no tracked entities or context state are shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _factory;
    private readonly IAmazonClientFactory _clients;
    private readonly IMemoryCache _cache;
    private readonly ILogger<WorkSpacesApplicationsService> _logger;

    /// <summary>Local time-zone id, converted to its Windows id where possible.</summary>
    private static string SessionTimeZone() =>
        TimeZoneInfo.TryConvertIanaIdToWindowsId(TimeZoneInfo.Local.Id, out var win) ? win : TimeZoneInfo.Local.Id;

    /// <summary>
    /// Builds the shared session-history filter, with all supplied filters ANDed together. Null or
    /// whitespace filters are skipped, so passing only a time range returns every session that
    /// started in it. Both ends of the StartTime range are inclusive.
    /// </summary>
    private static IQueryable<AppStreamSession> HistoryQuery(WsmContext db,
        DateTime from, DateTime until,
        string? search, string? account, string? region, string? fleet, string? userId)
    {
        var query = db.AppStreamSessions.AsNoTracking()
            .Where(s => s.StartTime >= from && s.StartTime <= until);
        if (!string.IsNullOrWhiteSpace(account))
            query = query.Where(s => s.Account == account);
        if (!string.IsNullOrWhiteSpace(region))
            query = query.Where(s => s.Region == region);
        if (!string.IsNullOrWhiteSpace(fleet))
            query = query.Where(s => s.FleetName == fleet);
        if (!string.IsNullOrWhiteSpace(userId))
            query = query.Where(s => s.UserId == userId);
        // Trimming first means a search of only spaces becomes empty and applies no filter.
        // Otherwise it is a substring match on user, session id, fleet or stack.
        search = search?.Trim();
        if (!string.IsNullOrEmpty(search))
            query = query.Where(s =>
                s.UserId.Contains(search) || s.SessionId.Contains(search) ||
                s.FleetName.Contains(search) || s.StackName.Contains(search));
        return query;
    }

    private const int FleetSessionLimit = 20_000;
    private const int FleetSampleLimit = 50_000;

    public async Task<ApplicationsUsageSummary> PopularApplications(int days,
        string? search = null, string? account = null, string? region = null,
        string? fleet = null, string? userId = null, CancellationToken ct = default)
    {
        // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 365 becomes 90.
        days = Math.Clamp(days, 1, 90);
        // The window is the one the session history uses: midnight (days - 1) days ago until now,
        // and the same filters pick the sessions whose agent-reported usage is counted.
        var until = DateTime.UtcNow;
        // Example: days = 7 at 15:00 UTC gives a start of midnight six days ago, so today counts
        // as one of the seven days. With days = 1, the window starts at today's UTC midnight.
        var from = until.Date.AddDays(1 - days);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var sessions = HistoryQuery(db, from, until, search, account, region, fleet, userId);
        // The usage query stays unexecuted until GetApplicationUsageAsync runs it. This call
        // always passes page 1 with 10 as the next argument.
        var result = await GetApplicationUsageAsync(UsageRows(db, sessions), 1, 10, ct);
        result.Days = days;
        result.WindowStartUtc = from;
        return result;
    }

    public async Task<ApplicationsUsageSummary> SessionApplicationUsage(AppStreamSession session,
        int page = 1, CancellationToken ct = default)
    {
        // Here the session's time bounds are half-open: a run that starts exactly at
        // ExpirationTime is excluded.
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Matched on the session's own values rather than its stored row, so a live session that
        // is not stored yet is summarised as well.
        var rows = db.ApplicationUsageRunProcesses.AsNoTracking()
            .Where(p => p.RunDay.InstanceId == session.InstanceId && p.RunDay.Username == session.UserId &&
                p.RunDay.AgentStartedUtc >= session.StartTime && p.RunDay.AgentStartedUtc < session.ExpirationTime)
            .Select(p => new UsageRow
            {
                ProcessName = p.ProcessName, Username = p.RunDay.Username, FocusSeconds = p.FocusSeconds,
                Account = session.Account, Region = session.Region, SessionId = session.SessionId,
                ReceivedUtc = p.RunDay.ReceivedUtc, UsageDate = p.UsageDate
            });
        return await GetApplicationUsageAsync(rows, page, 12, ct);
    }

    /// <summary>
    /// Agent-reported focus time per process, joined to the sessions it was captured in: an agent
    /// run belongs to the session of the same instance and user that was open when the run began.
    /// </summary>
    private static IQueryable<UsageRow> UsageRows(WsmContext db, IQueryable<AppStreamSession> sessions) =>
        from p in db.ApplicationUsageRunProcesses.AsNoTracking()
        join s in sessions on new { p.RunDay.InstanceId, User = p.RunDay.Username }
            equals new { s.InstanceId, User = s.UserId }
        where p.RunDay.AgentStartedUtc >= s.StartTime && p.RunDay.AgentStartedUtc < s.ExpirationTime
        select new UsageRow
        {
            // A process row is produced once for each filtered session of the same instance and
            // user whose window holds the run's start. Overlapping session windows therefore yield
            // the row more than once.
            ProcessName = p.ProcessName, Username = p.RunDay.Username, FocusSeconds = p.FocusSeconds,
            Account = s.Account, Region = s.Region, SessionId = s.SessionId,
            ReceivedUtc = p.RunDay.ReceivedUtc, UsageDate = p.UsageDate
        };

    public async Task<HashSet<int>> SessionsWithCrashes(IEnumerable<int> sessionIds,
        CancellationToken ct = default)
    {
        // Only the first 500 distinct ids are checked, in input order, and later ids are dropped
        // silently. An empty input returns an empty set without touching the database.
        var ids = sessionIds.Distinct().Take(500).ToArray();
        if (ids.Length == 0) return [];
        // The result holds only ids that exist as stored sessions and have a matching crash.
        // Unknown ids simply do not appear.
        using var db = await _factory.CreateDbContextAsync(ct);
        // A session has crashes when a crash of its instance and user began inside its window.
        return (await db.AppStreamSessions.AsNoTracking().Where(s => ids.Contains(s.Id) &&
                db.ApplicationCrashes.Any(c => c.InstanceId == s.InstanceId && c.Username == s.UserId &&
                    c.FirstEventUtc >= s.StartTime && c.FirstEventUtc < s.ExpirationTime))
            .Select(s => s.Id).ToListAsync(ct)).ToHashSet();
    }

    public WorkSpacesApplicationsService(IDbContextFactory<WsmContext> factory,
        IAmazonClientFactory clients, IMemoryCache cache,
        ILogger<WorkSpacesApplicationsService> logger)
    {
        _factory = factory;
        _clients = clients;
        _cache = cache;
        _logger = logger;
    }

    public async Task<ApplicationsInventory> Inventory(CancellationToken ct)
    {
        // Fast path that avoids waiting on InventoryGate while a cached inventory is still fresh.
        if (_cache.TryGetValue("WorkSpacesApplications.Inventory.v1", out ApplicationsInventory? cached)) return cached!;
        // Waiting here is cancellable. If cancelled, the wait throws before the try block, so
        // Release is not reached for a gate that was never entered.
        await InventoryGate.WaitAsync(ct);
        try
        {
            // Re-check under the lock — concurrent callers wait for the first one's result
            // rather than each hammering DescribeFleets/DescribeStacks.
            if (_cache.TryGetValue("WorkSpacesApplications.Inventory.v1", out cached)) return cached!;
            var result = new ApplicationsInventory();
            await using var db = await _factory.CreateDbContextAsync(ct);
            // Only accounts flagged for AppStream are queried. Every region in the table is tried
            // for each of them, giving an accounts × regions cross product of API calls.
            var accounts = await db.AWSAccounts.AsNoTracking()
                .Where(x => x.AppStream)
                .Select(x => x.AccountId)
                .Distinct()
                .ToListAsync(ct);
            var regions = await db.Regions.AsNoTracking()
                .Select(x => x.SystemName)
                .Distinct()
                .ToListAsync(ct);

            // A failure in one account/region pair is logged and turned into a warning, and the
            // loop moves on. Cancellation is excluded from both catch filters, so it still ends
            // the whole call.
            foreach (var account in accounts)
            foreach (var region in regions)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var client = await _clients.CreateAppStreamClient(account, region);
                    // All fleet pages are read before any stacks. If this paging fails, nothing
                    // from this account/region is added.
                    var fleets = new List<Fleet>();
                    var fleetRequest = new DescribeFleetsRequest();
                    do
                    {
                        var fleetResponse = await client.DescribeFleetsAsync(fleetRequest, ct);
                        fleets.AddRange(fleetResponse.Fleets ?? []);
                        fleetRequest.NextToken = fleetResponse.NextToken;
                    } while (!string.IsNullOrEmpty(fleetRequest.NextToken));

                    var stackRequest = new DescribeStacksRequest();
                    do
                    {
                        var stackResponse = await client.DescribeStacksAsync(stackRequest, ct);
                        result.Stacks.AddRange((stackResponse.Stacks ?? [])
                            .Select(x => new ApplicationStack(account, region, x)));
                        stackRequest.NextToken = stackResponse.NextToken;
                    } while (!string.IsNullOrEmpty(stackRequest.NextToken));

                    // The fleet is added to the result before its associations are read. A failed
                    // association lookup therefore still leaves the fleet listed, and the failure
                    // adds a warning.
                    foreach (var fleet in fleets)
                    {
                        var names = new List<string>();
                        result.Fleets.Add(new ApplicationFleet(account, region, fleet, names));

                        try
                        {
                            var associations = new ListAssociatedStacksRequest { FleetName = fleet.Name };
                            do
                            {
                                var response = await client.ListAssociatedStacksAsync(associations, ct);
                                names.AddRange(response.Names ?? []);
                                associations.NextToken = response.NextToken;
                            } while (!string.IsNullOrEmpty(associations.NextToken));
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _logger.LogWarning(ex, "Unable to read stack associations for {Account}/{Region}/{Fleet}",
                                account, region, fleet.Name);
                            result.Warnings.Add($"Stack associations unavailable: {account} / {region} / {fleet.Name}.");
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Unable to read Applications inventory for {Account}/{Region}",
                        account, region);
                    result.Warnings.Add($"Inventory incomplete: {account} / {region}. Check account access and region availability.");
                }
            }

            // The result is cached even when warnings were recorded, so a partial inventory is
            // served for up to 60 seconds.
            result.CheckedUtc = DateTime.UtcNow;
            _cache.Set("WorkSpacesApplications.Inventory.v1", result, TimeSpan.FromSeconds(60));
            return result;
        }
        finally
        {
            InventoryGate.Release();
        }
    }

    public async Task<ApplicationsLiveSessions> Live(CancellationToken ct)
    {
        // Same cache-then-lock-then-recheck pattern as Inventory, with a separate gate and a
        // shorter 30-second lifetime.
        if (_cache.TryGetValue("WorkSpacesApplications.Live.v1", out ApplicationsLiveSessions? live))
            return live!;
        await SessionsGate.WaitAsync(ct);
        try
        {
            // Re-check under the lock so a burst of callers does not each re-DescribeSessions
            // every stack across every region.
            if (_cache.TryGetValue("WorkSpacesApplications.Live.v1", out live)) return live!;
            // Inventory is awaited while SessionsGate is held. It may come from the 60-second
            // inventory cache, or take InventoryGate itself. Inventory warnings are carried over
            // so callers see one combined list.
            var inventory = await Inventory(ct);
            var result = new ApplicationsLiveSessions();
            result.Warnings.AddRange(inventory.Warnings);

            foreach (var item in inventory.Fleets)
            foreach (var stack in item.Stacks.Distinct())
            {
                try
                {
                    var client = await _clients.CreateAppStreamClient(item.Account, item.Region);
                    var request = new DescribeSessionsRequest
                    {
                        FleetName = item.Fleet.Name,
                        StackName = stack,
                        Limit = 50
                    };
                    do
                    {
                        var response = await client.DescribeSessionsAsync(request, ct);
                        result.Sessions.AddRange((response.Sessions ?? [])
                            .Select(s => new ApplicationSession(item.Account, item.Region, s)));
                        request.NextToken = response.NextToken;
                    } while (!string.IsNullOrEmpty(request.NextToken));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Unable to read sessions for {Account}/{Region}/{Fleet}/{Stack}",
                        item.Account, item.Region, item.Fleet.Name, stack);
                    result.Warnings.Add($"Sessions unavailable: {item.Account} / {item.Region} / {item.Fleet.Name} / {stack}.");
                }
            }

            // Removes duplicate sessions so each (account, region, session id) appears once.
            result.Sessions = result.Sessions
                .DistinctBy(x => (x.Account, x.Region, x.Session.Id))
                .ToList();
            result.CheckedUtc = DateTime.UtcNow;
            _cache.Set("WorkSpacesApplications.Live.v1", result, TimeSpan.FromSeconds(30));
            return result;
        }
        finally
        {
            SessionsGate.Release();
        }
    }

    public async Task<AppStreamSession?> Session(int id, CancellationToken ct)
    {
        await using var db1 = await _factory.CreateDbContextAsync(ct);
        return await db1.AppStreamSessions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Resolves a session by database id, or from the live sessions by
    /// account/region + AppStream session id.
    /// </summary>
    public async Task<AppStreamSession?> ResolveSession(int? id, string? liveSessionId,
        string? account, string? region, CancellationToken ct)
    {
        // A database id takes precedence: when present, the live-session arguments are ignored,
        // and null means no stored row has that id.
        if (id is not null) return await Session(id.Value, ct);
        // All three live identifiers are required. Missing any of them returns null without
        // fetching live sessions.
        if (string.IsNullOrWhiteSpace(liveSessionId) ||
            string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(region))
            return null;

        var live = (await Live(ct)).Sessions.FirstOrDefault(x =>
            x.Account == account && x.Region == region && x.Session.Id == liveSessionId);
        if (live is null) return null;

        var session = live.Session;
        // Builds an unsaved session from the live one, so its database Id keeps its default value.
        // A missing start or max expiration falls back to the current UTC time.
        return new AppStreamSession
        {
            Account = account,
            Region = region,
            SessionId = session.Id,
            UserId = session.UserId,
            FleetName = session.FleetName,
            StackName = session.StackName,
            InstanceId = session.InstanceId,
            StartTime = session.StartTime ?? DateTime.UtcNow,
            ExpirationTime = session.MaxExpirationTime ?? DateTime.UtcNow,
            ConnectionState = session.ConnectionState?.Value
        };
    }

    /// <summary>
    /// Converts the session's UTC start and expiry to local time, because the samples and activity
    /// compared against this window are filtered in local time. SessionEndedTime is used as stored,
    /// without conversion.
    /// </summary>
    private static (DateTime Start, DateTime End) AgentWindow(AppStreamSession session)
    {
        var start = DateTime.SpecifyKind(session.StartTime, DateTimeKind.Utc).ToLocalTime();
        var expires = DateTime.SpecifyKind(session.ExpirationTime, DateTimeKind.Utc).ToLocalTime();
        var end = session.SessionEndedTime ?? DateTime.Now;
        // Expiry only shortens the window when it falls between start and end. Example: start
        // 09:00, expiry 17:00, not ended, now 20:00 gives an end of 17:00. An expiry at or before
        // the start, as with the now-fallback in ResolveSession, is ignored.
        if (expires > start && expires < end)
            end = expires;
        if (end > DateTime.Now)
            end = DateTime.Now;
        // The end is capped at the current local time and never returned before the start, so the
        // window has zero length at minimum.
        return (start, end < start ? start : end);
    }

    /// <summary>
    /// Performance samples for a session's instance + user within its agent window,
    /// newest first. Capped rather than paginated: a session's worth of samples is small.
    /// </summary>
    public async Task<ApplicationsStats> Stats(AppStreamSession session, CancellationToken ct)
    {
        // Without an instance and user no samples can be matched, so an empty, untruncated result
        // is returned.
        if (string.IsNullOrWhiteSpace(session.InstanceId) || string.IsNullOrWhiteSpace(session.UserId))
            return new ApplicationsStats();

        var (start, end) = AgentWindow(session);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The window is inclusive at both ends, unlike the half-open session bounds used for
        // usage. Ordering by id as well makes ties on Updatetime come out in a stable order.
        var samples = await db.Stats.AsNoTracking()
            .Where(s => s.InstanceId == session.InstanceId && s.Username == session.UserId &&
                s.Updatetime >= start && s.Updatetime <= end)
            .OrderByDescending(s => s.Updatetime)
            .ThenByDescending(s => s.id)
            .Take(501)
            .ToListAsync(ct);
        // One extra row was fetched only to detect overflow. With 501 rows, Truncated is true and
        // the oldest is dropped.
        return new ApplicationsStats
        {
            Truncated = samples.Count > 500,
            Samples = samples.Take(500).ToList()
        };
    }

    public async Task<ApplicationsActivity> Activity(AppStreamSession session,
        int page, CancellationToken ct)
    {
        const int pageSize = 25;
        // The early return reports page 1 and leaves everything else at its defaults.
        if (string.IsNullOrWhiteSpace(session.InstanceId) || string.IsNullOrWhiteSpace(session.UserId))
            return new ApplicationsActivity { Page = 1 };

        var (start, end) = AgentWindow(session);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.Activities.AsNoTracking()
            .Where(s => s.InstanceId == session.InstanceId && s.Username == session.UserId &&
                s.ActivityTime >= start && s.ActivityTime <= end);
        var total = await query.CountAsync(ct);
        // Clamps the requested page to the pages that exist. Example: 60 events at 25 per page
        // give ceil(2.4) = 3 pages, so page 10 becomes 3. With 0 events the upper bound is 1, so
        // any page becomes 1.
        page = Math.Clamp(page, 1, Math.Max(1, (int)Math.Ceiling(total / (double)pageSize)));
        // The timeline is loaded separately from the page, oldest first, up to the limit plus one.
        // The extra row shows when the limit was exceeded.
        var timelineEvents = await query
            .OrderBy(s => s.ActivityTime)
            .ThenBy(s => s.Id)
            .Select(s => new WorkspaceActivity { ActivityTime = s.ActivityTime, Activity = s.Activity ?? "" })
            .Take(FleetSessionLimit + 1)
            .ToListAsync(ct);
        // Only Updatetime is projected, because the timeline needs just the sample times.
        var timelineStats = await db.Stats.AsNoTracking()
            .Where(s => s.InstanceId == session.InstanceId && s.Username == session.UserId &&
                s.Updatetime >= start && s.Updatetime <= end)
            .OrderBy(s => s.Updatetime)
            .Select(s => new Stat { Updatetime = s.Updatetime })
            .Take(FleetSessionLimit + 1)
            .ToListAsync(ct);
        // The timeline is withheld when either list passes the limit or the window is longer than
        // 31 days. The paged events below are still returned in that case.
        var timelineClipped = timelineEvents.Count > FleetSessionLimit ||
            timelineStats.Count > FleetSessionLimit || (end - start).TotalDays > 31;

        var result = new ApplicationsActivity
        {
            Total = total,
            Page = page,
            WindowStart = start,
            WindowEnd = end,
            TimelineUnavailable = timelineClipped,
            TimelineEvents = timelineClipped ? [] : timelineEvents,
            TimelineStats = timelineClipped ? [] : timelineStats
        };
        // The page runs newest first. This is the reverse of the timeline order, with id as the
        // tiebreaker. Skip uses the clamped page.
        result.Events = await query
            .OrderByDescending(x => x.ActivityTime)
            .ThenByDescending(x => x.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);
        return result;
    }
}
