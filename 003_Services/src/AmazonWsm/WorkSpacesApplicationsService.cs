using Amazon.AppStream;
using Amazon.AppStream.Model;
using Amazon.CloudWatch.Model;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.PricingService;
using Amazon.PricingService.Model;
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
    private readonly IDbContextFactory<WsmContext> _factory;
    private readonly IAmazonClientFactory _clients;
    private readonly IMemoryCache _cache;
    private readonly ILogger<WorkSpacesApplicationsService> _logger;

    /// <summary>Local time-zone id, converted to its Windows id where possible.</summary>
    private static string SessionTimeZone() =>
        TimeZoneInfo.Local.Id is { } id &&
        TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var win) ? win : id;

    private static IQueryable<AppStreamSession> HistoryQuery(WsmContext db,
        DateTime from, DateTime until,
        string? search, string? account, string? region, string? fleet, string? userId)
    {
        // Both ends of the window are inclusive and rows are read untracked.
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
        // Whitespace-only search text is trimmed to empty and adds no filter.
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
        days = Math.Clamp(days, 1, 90);
        using var db = await _factory.CreateDbContextAsync(ct);
        var (_, accounts) = await KnownAccounts(db, ct);
        var result = new ApplicationsUsageSummary { Days = days };
        foreach (var code in accounts)
        {
            try
            {
                // Only one-day summary rows are read. Empty filters are ignored inside the query,
                // and each account contributes at most its top 500 applications.
                var part = await db.ApplicationsUsageSummaries
                    .Where(s => s.AccountCode == code && s.IntervalDays == 1)
                    .Where(s => string.IsNullOrWhiteSpace(search) || s.Application.Contains(search))
                    .Where(s => string.IsNullOrWhiteSpace(account) || s.AccountCode == account)
                    .Where(s => string.IsNullOrWhiteSpace(region) || s.Region == region)
                    .Where(s => string.IsNullOrWhiteSpace(fleet) || s.FleetName == fleet)
                    .Where(s => string.IsNullOrWhiteSpace(userId) || s.UserId == userId)
                    .GroupBy(s => s.Application)
                    .Select(g => new
                    {
                        Event = $"Application.{g.Key}.StreamStarted",
                        Count = g.Sum(x => x.Value),
                        LastStarted = g.Max(x => x.RecordedAt)
                    })
                    .Where(x => x.Count > 0)
                    .OrderByDescending(x => x.Count)
                    .Take(500)
                    .ToListAsync(ct);

                // The total sums only the rows returned for this account, so it is limited by the
                // per-account cap of 500.
                result.TotalStarts += part.Sum(p => p.Count);
                foreach (var item in part)
                {
                    // Events are merged across accounts by name: counts add up and the latest
                    // start time is kept.
                    var row = result.Items.FirstOrDefault(x => x.Event == item.Event);
                    if (row is null)
                    {
                        result.Items.Add(new ApplicationUsageMetric
                        {
                            Event = item.Event,
                            Count = item.Count,
                            LastSeen = item.LastStarted
                        });
                        continue;
                    }
                    row.Count += item.Count;
                    if (!row.LastSeen.HasValue || item.LastStarted > row.LastSeen)
                        row.LastSeen = item.LastStarted;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not turned into an account warning.
                throw;
            }
            catch (Exception x)
            {
                _logger.LogWarning(x,
                    "Unable to read pre-aggregated application usage for {Account}",
                    code);
                result.Warnings.Add($"Application analytics incomplete for account {code}.");
            }
        }

        // The warning is added whenever more than 100 distinct events were merged across all
        // accounts.
        if (result.Items.Count > 100)
            result.Warnings.Add("Only the first 100 distinct events are displayed.");
        return result;
    }

    public Task<ApplicationsUsageSummary> SessionApplicationUsage(AppStreamSession session,
        int page = 1, CancellationToken ct = default) =>
        SummariseUsage(HistoryQuery(session.Id, s => s.Agent.SessionId == session.SessionId),
            page, 12, ct);

    private static Task<ApplicationsUsageSummary> SummariseUsage(
        IQueryable<UsageRow> rows, int page, int pageSize, CancellationToken ct)
    {
        // Only keys that are exactly "Application" or start with "Application." are counted.
        var query = rows.Where(s =>
            s.Easygid.Name == "Application" &&
            (s.Key == "Application" || s.Key.StartsWith("Application.")));
        return PageMetrics(
            query.Select(s => new { s.Key, s.Value, s.Unit, s.SeriesName, s.RecordedAt }),
            s => s.Key, s => s.Key,
            s => (long)Math.Round(s.Value, MidpointRounding.AwayFromZero),
            s => s.Unit, s => s.SeriesName, s => s.RecordedAt,
            ApplicationsUsageMetric.Business.Key,
            page, pageSize, orderByCount: false, ct);
    }

    public async Task<HashSet<int>> SessionsWithCrashes(IEnumerable<int> sessionIds,
        CancellationToken ct = default)
    {
        // At most 500 distinct ids are checked. An empty input returns an empty set without
        // opening a context.
        var ids = sessionIds.Distinct().Take(500).ToArray();
        if (ids.Length == 0) return [];
        using var db = await _factory.CreateDbContextAsync(ct);
        return (await db.ApplicationsCrashStatuses.Where(s => ids.Contains(s.AppStreamSession.Id))
            .Select(s => s.AppStreamSession.Id).ToListAsync(ct)).ToHashSet();
    }

    public async Task<ApplicationsCrashes> SessionCrashes(AppStreamSession session,
        int page = 1, CancellationToken ct = default)
    {
        var pageSize = 8;
        using var db = await _factory.CreateDbContextAsync(ct);
        // When no crash status has been recorded, the reported status falls back to the analytics
        // service's default check status.
        var latest = await db.ApplicationsCrashStatuses
            .Where(s => s.AppStreamSession.Id == session.Id)
            .OrderByDescending(s => s.ObservedAtUtc)
            .FirstOrDefaultAsync(ct);
        var query = HistoryQuery(session.Id, s => s.Agent.SessionId == session.SessionId);
        var result = await PageMetrics(query
                .Where(s => s.Easygid.Name == "Application" && s.Key.StartsWith("ApplicationCrash."))
                .Select(s => new { s.Key, s.Value, s.Unit, s.SeriesName, s.RecordedAt }),
            s => s.Key.Split('.').ElementAtOrDefault(2) ?? s.Key,
            s => s.Key.Split('.').ElementAtOrDefault(1) ?? s.Key,
            s => (long)Math.Round(s.Value, MidpointRounding.AwayFromZero),
            s => s.Unit, s => s.SeriesName, s => s.RecordedAt,
            null, page, pageSize,
            orderByCount: true, ct);
        return new ApplicationsCrashes
        {
            Status = latest?.Status ?? AppStreamSessionAnalyticsService.CrashCountCheckStatus,
            Error = latest?.ErrorMessage,
            CheckedUtc = latest?.ObservedAtUtc,
            Total = result.Total,
            Page = result.Page,
            Items = result.Items
        };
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
        if (_cache.TryGetValue("WorkSpacesApplications.Inventory.v1", out ApplicationsInventory? cached)) return cached!;
        // Cache miss: only one caller at a time rebuilds the inventory, and callers that wait here
        // pick up its cached result on the re-check below.
        await InventoryGate.WaitAsync(ct);
        try
        {
            // Re-check under the lock — concurrent callers wait for the first one's result
            // rather than each hammering DescribeFleets/DescribeStacks.
            if (_cache.TryGetValue("WorkSpacesApplications.Inventory.v1", out cached)) return cached!;
            // Warnings are cached with the inventory, so an account or region failure keeps
            // showing for the 60 seconds the entry lives.
            var result = new ApplicationsInventory();
            await using var db = await _factory.CreateDbContextAsync(ct);
            var accounts = await db.AWSAccounts.AsNoTracking()
                .Where(x => x.AppStream)
                .Select(x => x.AccountId)
                .Distinct()
                .ToListAsync(ct);
            var regions = await db.Regions.AsNoTracking()
                .Select(x => x.SystemName)
                .Distinct()
                .ToListAsync(ct);

            foreach (var account in accounts)
            foreach (var region in regions)
            {
                // Cancellation is checked once per account/region pair, because the per-pair catch
                // below lets every other exception through.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var client = await _clients.CreateAppStreamClient(account, region);
                    var fleets = new List<Fleet>();
                    var fleetRequest = new DescribeFleetsRequest();
                    do
                    {
                        var fleetResponse = await client.DescribeFleetsAsync(fleetRequest, ct);
                        // A null page is treated as empty. The loop keeps paging until the service
                        // returns no NextToken.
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

                    foreach (var fleet in fleets)
                    {
                        var names = new List<string>();
                        // The fleet is recorded before its associations are read, so a fleet whose
                        // association lookup fails still appears in the inventory.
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
        if (_cache.TryGetValue("WorkSpacesApplications.Live.v1", out ApplicationsLiveSessions? live))
            return live!;
        // This gate is separate from the inventory gate, so the Inventory call below can take its
        // own lock while this one is held.
        await SessionsGate.WaitAsync(ct);
        try
        {
            // Re-check under the lock so a burst of callers does not each re-DescribeSessions
            // every stack across every region.
            if (_cache.TryGetValue("WorkSpacesApplications.Live.v1", out live)) return live!;
            var inventory = await Inventory(ct);
            var result = new ApplicationsLiveSessions();
            // Inventory gaps are carried into the live result, so callers see why sessions may be
            // missing.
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

            // The same session can be returned through more than one fleet/stack pair. Account,
            // region and session id together identify it.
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

    public async Task<ApplicationsHistory> History(int days, int page, string? search,
        string? account, string? region, string? fleet, string? userId, CancellationToken ct)
    {
        days = Math.Clamp(days, 1, 31);
        const int pageSize = 25;
        var until = DateTime.UtcNow;
        var from = until.AddDays(-days);
        using var db = await _factory.CreateDbContextAsync(ct);
        var query = HistoryQuery(db, from, until, search, account, region, fleet, userId);
        // One extra row is read so the caller can tell that the window held more than
        // FleetSessionLimit sessions without counting them all.
        var bounded = await query.OrderByDescending(s => s.StartTime)
            .Take(FleetSessionLimit + 1).ToListAsync(ct);
        var clipped = bounded.Count > FleetSessionLimit;
        IEnumerable<AppStreamSession> sessions = bounded.Take(FleetSessionLimit);
        var list = sessions.ToList();
        return new ApplicationsHistory
        {
            Total = list.Count,
            Page = Math.Clamp(page, 1, Math.Max(1, (int)Math.Ceiling(list.Count / (double)pageSize))),
            WindowStart = from,
            WindowEnd = until,
            Truncated = clipped,
            Sessions = list
                .Skip((Math.Clamp(page, 1, Math.Max(1,
                    (int)Math.Ceiling(list.Count / (double)pageSize))) - 1) * pageSize)
                .Take(pageSize).ToList()
        };
    }

    public async Task<AppStreamSession?> Session(int id, CancellationToken ct)
    {
        await using var db1 = await _factory.CreateDbContextAsync(ct);
        return await db1.AppStreamSessions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<ApplicationsCosts> Costs(CancellationToken ct)
    {
        const string cacheKey = "WorkSpacesApplications.Costs";
        if (_cache.TryGetValue(cacheKey, out ApplicationsCosts? cached)) return cached!;

        var result = new ApplicationsCosts();
        try
        {
            using var db = await _factory.CreateDbContextAsync(ct);
            var (_, accounts) = await KnownAccounts(db, ct);
            // Cost Explorer treats End as exclusive, so this interval covers only the single day
            // held in today.
            var (_, today) = Period(DateTime.UtcNow);

            bool anyData = false;
            foreach (var accountId in accounts)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var client = await _clients.CreateCostClient(accountId);
                    decimal total = 0;
                    string? nextToken = null;
                    do
                    {
                        var response = await client.GetCostAndUsageAsync(new Amazon.CostExplorer.Model.GetCostAndUsageRequest
                        {
                            TimePeriod = new Amazon.CostExplorer.Model.DateInterval
                            {
                                Start = today.ToString("yyyy-MM-dd"),
                                End = today.AddDays(1).ToString("yyyy-MM-dd")
                            },
                            Granularity = Amazon.CostExplorer.Granularity.MONTHLY,
                            Metrics = new List<string> { "UnblendedCost" },
                            GroupBy = new List<Amazon.CostExplorer.Model.GroupDefinition>
                            {
                                new() { Type = Amazon.CostExplorer.GroupDefinitionType.DIMENSION, Key = "SERVICE" }
                            },
                            Filter = AppStreamRelevantServices,
                            NextPageToken = nextToken
                        }, ct);

                        foreach (var item in response.ResultsByTime.SelectMany(r => r.Groups ?? []))
                        {
                            var service = item.Keys is { Count: > 0 } keys ? keys[0] : "Unknown";
                            // Amounts are parsed with the invariant culture because the API
                            // returns them as strings with a dot decimal separator. Amounts that
                            // are missing or cannot be parsed count as 0 and are skipped.
                            var amount = decimal.TryParse(
                                item.Metrics?.GetValueOrDefault("UnblendedCost")?.Amount,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
                            if (amount == 0) continue;
                            total += amount;
                        }
                        nextToken = response.NextPageToken;
                    } while (nextToken is not null);

                    // Accounts with no spend are left out of the list and do not count as data for
                    // caching.
                    if (total == 0) continue;
                    anyData = true;

                    result.Accounts.Add(new ApplicationsCosts.AccountCost(accountId));
                    result.TotalSpend += total;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // An account that is not a linked account is expected here and is logged only
                    // at debug level, without a user-facing warning.
                    if (AwsClientErrors.IsLinkedAccountMissing(ex))
                        _logger.LogDebug("Actual cost: account {Account} is not a linked account", accountId);
                    else
                    {
                        _logger.LogWarning(ex, "Actual cost unavailable for account {Account}", accountId);
                        result.Warnings.Add($"Actual cost unavailable for account {accountId}.");
                    }
                }
            }
            // The result is cached only when at least one account reported spend. An all-zero or
            // fully failed result is queried again on the next call rather than being held.
            if (anyData) _cache.Set(cacheKey, result, TimeSpan.FromSeconds(CostCacheSeconds));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Actual cost calculation failed");
            result.Warnings.Add("Actual cost calculation is temporarily unavailable.");
        }
        return result;
    }

    /// <summary>
    /// Resolves a session by database id, or from the live sessions by
    /// account/region + AppStream session id.
    /// </summary>
    public async Task<AppStreamSession?> ResolveSession(int? id, string? liveSessionId,
        string? account, string? region, CancellationToken ct)
    {
        // A database id takes precedence. The live lookup is used only when no id is given and all
        // three live fields are present.
        if (id is not null) return await Session(id.Value, ct);
        if (string.IsNullOrWhiteSpace(liveSessionId) ||
            string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(region))
            return null;

        var live = (await Live(ct)).Sessions.FirstOrDefault(x =>
            x.Account == account && x.Region == region && x.Session.Id == liveSessionId);
        if (live is null) return null;

        var session = live.Session;
        // This builds an unsaved session from live data. A missing start or expiry time falls back
        // to the current time.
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
    /// Builds the time window for agent data on the local clock. The end is the session end or now,
    /// cut to the expiry when the expiry falls inside the window, never later than now, and never
    /// before the start. For example, a session starting 09:00 and expiring 17:00 that has not
    /// ended gives 09:00–17:00 when viewed at 20:00.
    /// </summary>
    private static (DateTime Start, DateTime End) AgentWindow(AppStreamSession session)
    {
        // The stored start and expiry are treated as UTC whatever their DateTimeKind, then
        // converted to local time.
        var start = DateTime.SpecifyKind(session.StartTime, DateTimeKind.Utc).ToLocalTime();
        var expires = DateTime.SpecifyKind(session.ExpirationTime, DateTimeKind.Utc).ToLocalTime();
        var end = session.SessionEndedTime ?? DateTime.Now;
        if (expires > start && expires < end)
            end = expires;
        if (end > DateTime.Now)
            end = DateTime.Now;
        return (start, end < start ? start : end);
    }

    /// <summary>
    /// Performance samples for a session's instance + user within its agent window,
    /// newest first. Capped rather than paginated: a session's worth of samples is small.
    /// </summary>
    public async Task<ApplicationsStats> Stats(AppStreamSession session, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(session.InstanceId) || string.IsNullOrWhiteSpace(session.UserId))
            return new ApplicationsStats();

        var (start, end) = AgentWindow(session);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The id tiebreak keeps the order stable when samples share a timestamp. Reading 501 rows
        // shows whether the 500-row cap was hit.
        var samples = await db.Stats.AsNoTracking()
            .Where(s => s.InstanceId == session.InstanceId && s.Username == session.UserId &&
                s.Updatetime >= start && s.Updatetime <= end)
            .OrderByDescending(s => s.Updatetime)
            .ThenByDescending(s => s.id)
            .Take(501)
            .ToListAsync(ct);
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
        if (string.IsNullOrWhiteSpace(session.InstanceId) || string.IsNullOrWhiteSpace(session.UserId))
            return new ApplicationsActivity { Page = 1 };

        var (start, end) = AgentWindow(session);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.Activities.AsNoTracking()
            .Where(s => s.InstanceId == session.InstanceId && s.Username == session.UserId &&
                s.ActivityTime >= start && s.ActivityTime <= end);
        // The total is counted first so the requested page can be clamped to the pages that exist
        // before any rows are fetched.
        var total = await query.CountAsync(ct);
        page = Math.Clamp(page, 1, Math.Max(1, (int)Math.Ceiling(total / (double)pageSize)));
        var timelineEvents = await query
            .OrderBy(s => s.ActivityTime)
            .ThenBy(s => s.Id)
            .Select(s => new WorkspaceActivity { ActivityTime = s.ActivityTime, Activity = s.Activity ?? "" })
            .Take(FleetSessionLimit + 1)
            .ToListAsync(ct);
        var timelineStats = await db.Stats.AsNoTracking()
            .Where(s => s.InstanceId == session.InstanceId && s.Username == session.UserId &&
                s.Updatetime >= start && s.Updatetime <= end)
            .OrderBy(s => s.Updatetime)
            .Select(s => new Stat { Updatetime = s.Updatetime })
            .Take(FleetSessionLimit + 1)
            .ToListAsync(ct);
        // The timeline is dropped entirely rather than drawn partially when either series passes
        // the limit or the window spans more than 31 days.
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
        // The paged event list runs newest first, while the timeline series above run oldest
        // first.
        result.Events = await query
            .OrderByDescending(x => x.ActivityTime)
            .ThenByDescending(x => x.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);
        return result;
    }

    public async Task<ApplicationsUserCost> UserCost(Models.AppStreamSession? session,
        int days, CancellationToken ct)
    {
        days = Math.Clamp(days, 1, 30);
        // The checks run in order and the first one that matches gives the reason, so a missing
        // session is reported before any field check.
        string? reason;
        if (session is null)
            reason = "The session is no longer available.";
        else if (string.IsNullOrWhiteSpace(session.InstanceId))
            reason = "The session does not have an EC2 instance ID.";
        else if (string.IsNullOrWhiteSpace(session.UserId))
            reason = "The session does not have a user ID.";
        else if (session.Account != ApplicationsCostCaptureService.AccountId ||
            session.Region != ApplicationsCostCaptureService.Region || session.FleetName !=
            ApplicationsCostCaptureService.FleetName)
            reason = "The automatic forecast is configured only for the managed fleet.";
        else if (session.EndTime <= session.StartTime)
            reason = "The session has not ended.";
        else if (Regex.IsMatch(session.UserId, "^cs4res\\d{7}(?:-\\d+)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            reason = "Provisional or ambiguous CS4Res identity is not used for costing.";
        else
            reason = null;
        if (reason is not null)
        {
            return new ApplicationsUserCost
            {
                Reason = $"{reason} This forecast uses this session, its product usage and settings — not an actual bill."
            };
        }
        // session and its UserId are non-null here because every null or blank case set a reason
        // above.
        var mapping = await _accounting.MappingForAsync(session!.UserId!, DateTime.UtcNow, ct);
        if (mapping.Status == CenterMappingStatus.Resolved)
        {
            try
            {
                var selected = await _accounting.ProjectAsync(session!.FleetName, session.UserId!,
                    session!.StartTime, session.EndTime, days, ct);
                var actual = await _billing.ActualAsync(session!.StartTime, session.EndTime,
                    $"SelectedBillingScenario-{AppStreamAccountingService.MethodologyVersion}",
                    $"SelectedPricingScenario-{AppStreamAccountingService.MethodologyVersion}",
                    $"BusinessUnitActualBillingTotals-{BillingAllocationService.MethodologyVersion}",
                    ct);
                // Actual billing replaces only the per-second rate, and only when the actual
                // source is ready, both scenario keys match ordinally, and this user's center has
                // positive cost and units. For example, an actual cost of 360 over 7200 units
                // gives a PerSecond of 0.05.
                var effective = actual is { ReadyOrActualSource: true } &&
                    string.Equals(actual.BillingScenarioKey, selected.BillingScenarioKey, StringComparison.Ordinal) &&
                    string.Equals(actual.PricingScenarioKey, selected.PricingScenarioKey, StringComparison.Ordinal) &&
                    actual.Centers.FirstOrDefault(x => x.CenterNumber == mapping.CenterNumber) is { ActualCost: > 0 and var actualTotal, BillableUnits: > 0 and var units } row
                        ? selected with { Source = "Final" + (string.IsNullOrWhiteSpace(selected.Source) ? "" : " · " +
                            selected.Source!.Replace(".final", "", StringComparison.OrdinalIgnoreCase)),
                            PerSecond = actualTotal / units }
                        : selected;
                return new ApplicationsUserCost
                {
                    PerSecond = effective.PerSecond,
                    DailyProjection = effective.DailyProjection,
                    DailyActiveUsers = effective.DailyActiveUsers,
                    AllRunningSelectedSize = effective.AllRunningSelectedSize,
                    AllRunningStandardSize = effective.AllRunningStandardSize,
                    AverageRunningSelectedSize = effective.AverageRunningSelectedSize,
                    AverageRunningStandardSize = effective.AverageRunningStandardSize,
                    Source = effective.Source
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _logger.LogWarning(ex, "Console-equivalent AppStream forecast failed for {Session}", session.Id); }
        }
        // This path also serves users whose center mapping did not resolve.
        var capture = await _costCapture.CaptureAsync(session.FleetName, session.UserId!,
            session.StartTime, session.EndTime, days, ct);
        return new ApplicationsUserCost
        {
            PerSecond = capture.PerSecond,
            DailyProjection = capture.DailyProjection,
            DailyActiveUsers = capture.DailyActiveUsers,
            AllRunningSelectedSize = capture.AllRunningSelectedSize,
            AllRunningStandardSize = capture.AllRunningStandardSize,
            AverageRunningSelectedSize = capture.AverageRunningSelectedSize,
            AverageRunningStandardSize = capture.AverageRunningStandardSize,
            Source = capture.Source == "Automatic selected/published original AppStream prices" &&
                     string.Equals(mapping.Status, CenterMappingStatus.Ambiguous, StringComparison.Ordinal)
                ? "Ambiguous identity · automatic raw forecast (not actual bill)"
                : "Not certified actual · configured selected rates on raw product usage",
            Reason = capture.Source == "Current published original AppStream prices"
                ? null : (capture.Passed ? $"No ready/actual billing scenario for {capture.Month}; estimated from product usage and settings, not actual bill."
                    : capture.Failure ?? "Available outside AWS reconciliation tolerance.")
        };
    }
}
