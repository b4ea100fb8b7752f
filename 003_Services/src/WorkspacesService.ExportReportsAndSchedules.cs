using System.Linq.Expressions;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Workspace;
using Models.WorkspaceAdvisor;
using Models.WorkspaceAdvisor.Llm;
using Services.AmazonWsm;
using Services.Facades;

namespace Services;

/// <summary>
/// WorkspacesService's export, reports, paging API, location data,
/// scheduled rebuilds and starts, and the process evidence the advisor asks for.
/// </summary>
public partial class WorkspacesService
{
    /// <summary>
    /// Every row of the workspace list for the same request (the user's role scope, the filters
    /// and the order of GetFilteredOrderedWorkspaceList), unpaged, each with its tags.
    /// </summary>
    public async Task<List<WorkspaceItem>> GetWorkspacesForExport(WorkspaceDataRequest request)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            var query = ApplyWorkspaceListFilters(db, db.DirectoryWorkspaces.AsNoTracking(), request);
            var workspaces = await OrderWorkspaceList(query, request.Filter).ToListAsync();

            var tags = await LoadWorkspaceItemTags(db, workspaces.Select(x => x.DirectoryWorkspaceId).ToList(), CancellationToken.None);

            return workspaces.Select(x => MapWorkspaceItem(x, tags)).ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to export WorkSpaces: " + ex.Message, "WorkspacesService", "GetWorkspacesForExport", LoggingSeverity.Error, ex);
            return new List<WorkspaceItem>();
        }
    }

    /// <summary>
    /// WorkSpaces whose latest agent report shows the root or user volume with less free space
    /// than threshold percent. A volume the agent reported no size for is not counted as low.
    /// </summary>
    public async Task<List<WorkspaceLowDiskVolume>> GetWorkspacesLowDiskVolume(int threshold)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            // Stats are keyed by computer name (ComputeTypeName); the highest id is the latest.
            var latestStatIds = db.Stats
                .Where(x => x.ComputeTypeName != null)
                .GroupBy(x => x.ComputeTypeName)
                .Select(g => g.Max(x => x.id));

            var rows = await db.Stats.AsNoTracking()
                .Where(x => latestStatIds.Contains(x.id))
                .Join(db.DirectoryWorkspaces.AsNoTracking(), stat => stat.ComputeTypeName, workspace => workspace.ComputerName,
                    (stat, workspace) => new
                    {
                        workspace.DirectoryWorkspaceId,
                        workspace.WorkSpId,
                        workspace.ComputerName,
                        workspace.Username,
                        stat.Updatetime,
                        stat.RootTotal,
                        stat.RootAvailable,
                        stat.UserTotal,
                        stat.UserAvailable
                    })
                .ToListAsync();

            return rows
                .Select(x => new WorkspaceLowDiskVolume
                {
                    DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                    WorkSpId = x.WorkSpId,
                    ComputerName = x.ComputerName,
                    Username = x.Username,
                    Reported = x.Updatetime,
                    RootPercentageAvailable = x.RootTotal > 0 ? Math.Round(100d * x.RootAvailable / x.RootTotal, 2) : 100d,
                    UserPercentageAvailable = x.UserTotal > 0 ? Math.Round(100d * x.UserAvailable / x.UserTotal, 2) : 100d
                })
                .Where(x => x.RootPercentageAvailable < threshold || x.UserPercentageAvailable < threshold)
                .OrderBy(x => Math.Min(x.RootPercentageAvailable, x.UserPercentageAvailable))
                .ThenBy(x => x.ComputerName)
                .ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list WorkSpaces low on disk: " + ex.Message, "WorkspacesService", "GetWorkspacesLowDiskVolume", LoggingSeverity.Error, ex);
            return new List<WorkspaceLowDiskVolume>();
        }
    }

    /// <summary>
    /// WorkSpaces with a compute-type alert raised (AutoChangeAlertTime) whose streak has reached
    /// upperThreshold hot or lowerThreshold cold evaluations, the same rule as the monitoring's
    /// recommendation count. Latest alert first.
    /// </summary>
    public async Task<List<DirectoryWorkspace>> GetWorkspaceWithAlerts(int upperThreshold, int lowerThreshold)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectoryWorkspaces.AsNoTracking()
                .Where(x => x.AutoChangeAlertTime.HasValue && (x.AlertCount >= upperThreshold || x.AlertCount <= lowerThreshold))
                .OrderByDescending(x => x.AutoChangeAlertTime)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list WorkSpaces with alerts: " + ex.Message, "WorkspacesService", "GetWorkspaceWithAlerts", LoggingSeverity.Error, ex);
            return new List<DirectoryWorkspace>();
        }
    }

    /// <summary>
    /// One row per WorkSpace held, with its local tags by name (empty when it has none).
    /// </summary>
    public async Task<List<WorkspaceWithTags>> GetWorkspaceWithTags()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var workspaces = await db.DirectoryWorkspaces.AsNoTracking().OrderBy(x => x.ComputerName).ToListAsync();
            var tags = await LoadWorkspaceItemTags(db, workspaces.Select(x => x.DirectoryWorkspaceId).ToList(), CancellationToken.None);

            return workspaces.Select(x => new WorkspaceWithTags
            {
                DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                ComputerName = x.ComputerName,
                WorkSpace = x.WorkSpId,
                UserName = x.Username,
                Name = x.DisplayName?.Trim(),
                Email = x.Email,
                IPAddress = x.IpAddress,
                Compute = x.ComputeTypeName,
                Mode = x.RunningMode,
                State = x.State,
                LastConnect = x.LastConnect,
                DirectoryId = x.DirectoryId,
                Region = x.Region,
                TagValues = tags.TryGetValue(x.DirectoryWorkspaceId, out var workspaceTags) ? workspaceTags : new Dictionary<string, string>()
            }).ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list WorkSpace tags: " + ex.Message, "WorkspacesService", "GetWorkspaceWithTags", LoggingSeverity.Error, ex);
            return new List<WorkspaceWithTags>();
        }
    }

    /// <summary>
    /// The "update-ip-cache" job: every login address of a WorkSpace that the location cache does
    /// not hold yet is looked up (IAmazonCoreService.GetCountryFromIPAsync) and cached. An address
    /// the lookup cannot place is left for the next run; one that fails to save is logged and
    /// skipped.
    /// </summary>
    public async Task PopulateLocationData()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            var addresses = await db.DirectoryWorkspaces.AsNoTracking()
                .Where(x => x.LoginIpAddress != null && x.LoginIpAddress != "")
                .Select(x => x.LoginIpAddress)
                .Distinct()
                .ToListAsync();

            var cached = await db.LocationCaches.AsNoTracking()
                .Where(x => addresses.Contains(x.IpAddress))
                .Select(x => x.IpAddress)
                .Distinct()
                .ToListAsync();

            foreach (var address in addresses.Except(cached))
            {
                var location = await _amazonCoreService.GetCountryFromIPAsync(address);
                if (location == null)
                {
                    continue;
                }

                db.LocationCaches.Add(location);
                try
                {
                    await db.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    db.Entry(location).State = EntityState.Detached;
                    _loggingService.CreateErrorLog($"Unable to cache the location of {address}: {ex.Message}", "WorkspacesService", "PopulateLocationData", LoggingSeverity.Warning, ex);
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to populate location data: " + ex.Message, "WorkspacesService", "PopulateLocationData", LoggingSeverity.Error, ex);
        }
    }

    /// <summary>
    /// Schedules IAmazonWorkspaceLifecycleService.ScheduleRebuildWorkspace for every WorkSpace of
    /// the bundle, each at the next occurrence (server local time) of customRebuildTime, or of the
    /// WorkSpace's own reboot time when none is given (RebootTime, else Reboothour, else 03:00, the
    /// hour the sync gives a WorkSpace). The job itself honours the NoRebuild tag unless
    /// overrideNoRebuild is set.
    /// </summary>
    public async Task ScheduleRebuilds(bool overrideNoRebuild, string bundleId, TimeSpan? customRebuildTime, string username)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var workspaces = await db.DirectoryWorkspaces.AsNoTracking()
                .Where(x => x.BundleId == bundleId)
                .Select(x => new { x.DirectoryWorkspaceId, x.RebootTime, x.Reboothour })
                .ToListAsync();

            var now = DateTime.Now;
            foreach (var workspace in workspaces)
            {
                var id = workspace.DirectoryWorkspaceId;
                var timeOfDay = customRebuildTime ?? workspace.RebootTime ?? TimeSpan.FromHours(workspace.Reboothour ?? 3);
                var runAt = NextLocalOccurrenceOf(timeOfDay, now);

                _backgroundJobClient.Schedule<IAmazonWorkspaceLifecycleService>(
                    x => x.ScheduleRebuildWorkspace(id, username, overrideNoRebuild), new DateTimeOffset(runAt));
            }

            _loggingService.CreateLog("Schedule Rebuild",
                $"{workspaces.Count} WorkSpace rebuild(s) scheduled for bundle {bundleId}" +
                (customRebuildTime.HasValue ? $" at {customRebuildTime.Value:hh\\:mm}" : " at each WorkSpace's reboot time") +
                (overrideNoRebuild ? ", overriding the NoRebuild tag" : ""),
                null, null, username, LoggingSeverity.Info, "WorkspacesService", "ScheduleRebuilds");
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to schedule rebuilds: " + ex.Message, "WorkspacesService", "ScheduleRebuilds", LoggingSeverity.Error, ex);
        }
    }

    /// <summary>
    /// Schedules IAmazonWorkspaceLifecycleService.StartWorkspace at startDate (server local time)
    /// for every STOPPED WorkSpace, or only those of the bundle unless startAll is set.
    /// </summary>
    public async Task ScheduleStart(bool startAll, string bundleName, DateTime startDate)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var query = db.DirectoryWorkspaces.AsNoTracking().Where(x => x.State == "STOPPED");
            if (!startAll)
            {
                query = query.Where(x => x.BundleId == bundleName);
            }

            var ids = await query.Select(x => x.DirectoryWorkspaceId).ToListAsync();
            var runAt = new DateTimeOffset(startDate);
            foreach (var id in ids)
            {
                _backgroundJobClient.Schedule<IAmazonWorkspaceLifecycleService>(x => x.StartWorkspace(id), runAt);
            }

            _loggingService.CreateLog("Schedule Start",
                $"{ids.Count} stopped WorkSpace start(s) scheduled for {startDate:g}" + (startAll ? "" : $" in bundle {bundleName}"),
                null, null, "System", LoggingSeverity.Info, "WorkspacesService", "ScheduleStart");
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to schedule starts: " + ex.Message, "WorkspacesService", "ScheduleStart", LoggingSeverity.Error, ex);
        }
    }

    /// <summary>
    /// The next time of day at or after now: today when it is still ahead, otherwise tomorrow.
    /// </summary>
    private static DateTime NextLocalOccurrenceOf(TimeSpan timeOfDay, DateTime now)
    {
        var next = now.Date.Add(timeOfDay);
        return next > now ? next : next.AddDays(1);
    }

    /// <summary>
    /// The distinct names of the local tags held on WorkSpaces, in order.
    /// </summary>
    public async Task<List<string>> TagNames()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.Tags.AsNoTracking()
                .Where(x => x.TagName != null && x.TagName != "")
                .Select(x => x.TagName)
                .Distinct()
                .OrderBy(x => x)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list tag names: " + ex.Message, "WorkspacesService", "TagNames", LoggingSeverity.Error, ex);
            return new List<string>();
        }
    }

    /// <summary>
    /// The primary WorkSpaces the user's roles may see that nobody has connected to for `days`
    /// days: last connection on or before today minus days, or, never connected, created on or
    /// before it (the dashboard's unused count with the days given). Longest unused first.
    /// </summary>
    public async Task<List<UnusedWorkspace>> UnusedWorkspaces(int days, string username)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var checkDate = DateTime.Today.AddDays(-days);

            var workspaces = await new DirectoryWorkspaceRoleFilter(db).FilterQuery(db.DirectoryWorkspaces.AsNoTracking(), username)
                .Where(x => !x.SecondaryWorkSpace &&
                            (x.LastConnect <= checkDate || (x.LastConnect == null && x.CreateDate <= checkDate)))
                .ToListAsync();

            var today = DateTime.Today;
            return workspaces
                .Select(x => new UnusedWorkspace
                {
                    DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                    WorkSpId = x.WorkSpId,
                    ComputerName = x.ComputerName,
                    Username = x.Username,
                    Name = x.DisplayName?.Trim(),
                    Email = x.Email,
                    Account = x.Account,
                    Region = x.Region,
                    DirectoryId = x.DirectoryId,
                    ComputeTypeName = x.ComputeTypeName,
                    RunningMode = x.RunningMode,
                    State = x.State,
                    CreateDate = x.CreateDate,
                    LastConnect = x.LastConnect,
                    UnusedDays = (x.LastConnect ?? x.CreateDate) is { } since ? (today - since.Date).Days : null
                })
                .OrderByDescending(x => x.UnusedDays)
                .ThenBy(x => x.ComputerName)
                .ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list unused WorkSpaces: " + ex.Message, "WorkspacesService", "UnusedWorkspaces", LoggingSeverity.Error, ex);
            return new List<UnusedWorkspace>();
        }
    }

    /// <summary>
    /// Saves every column of the WorkSpace given (a row read earlier, changed by the caller) and
    /// returns it. Errors are logged and thrown on, so the caller's own handling sees them.
    /// </summary>
    public async Task<DirectoryWorkspace> UpdateWorkspace(DirectoryWorkspace workspace)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            db.DirectoryWorkspaces.Update(workspace);
            await db.SaveChangesAsync();
            return workspace;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Unable to update WorkSpace {workspace?.WorkSpId}: {ex.Message}", "WorkspacesService", "UpdateWorkspace", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// The agent's stats of one computer (id is its computer name) from threshold days ago (a
    /// negative number) until now, oldest first, so the last is the latest.
    /// </summary>
    public async Task<List<Stat>> WorkspaceStats(string id, int threshold)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var from = DateTime.Now.AddDays(threshold);
            return await db.Stats.AsNoTracking()
                .Where(x => x.ComputeTypeName == id && x.Updatetime >= from)
                .OrderBy(x => x.Updatetime)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace stats: " + ex.Message, "WorkspacesService", "WorkspaceStats", LoggingSeverity.Error, ex);
            return new List<Stat>();
        }
    }

    /// <summary>
    /// The processes with the highest peak memory on this computer over the last 24 hours, at
    /// most `processes` of them, ties broken by peak CPU (the memory twin of
    /// GetWorkSpaceCpuProcesses).
    /// </summary>
    public async Task<List<WorkSpaceHighProcess>> GetWorkSpaceMemProcesses(string computerName, int processes)
    {
        try
        {
            var summaries = await SummariseWorkSpaceProcesses(computerName);
            return summaries
                .OrderByDescending(x => x.MemoryUsage)
                .ThenByDescending(x => x.ProcessorUsage)
                .Take(processes)
                .ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace memory processes: " + ex.Message, "WorkspacesService", "GetWorkSpaceMemProcesses", LoggingSeverity.Error, ex);
            return new List<WorkSpaceHighProcess>();
        }
    }

    /// <summary>
    /// Every process sample the agent sent from this computer on the calendar day of date, oldest
    /// first.
    /// </summary>
    public async Task<List<WorkSpaceProcess>> GetWorkspaceProcessForDate(string computerName, DateTime date)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var from = date.Date;
            var to = from.AddDays(1);
            return await db.WorkspaceProcesses.AsNoTracking()
                .Where(x => x.ComputeTypeName == computerName && x.CreatedDate >= from && x.CreatedDate < to)
                .OrderBy(x => x.CreatedDate)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read WorkSpace processes: " + ex.Message, "WorkspacesService", "GetWorkspaceProcessForDate", LoggingSeverity.Error, ex);
            return new List<WorkSpaceProcess>();
        }
    }

    /// <summary>
    /// One page of every WorkSpace held, in key order, for the API.
    /// </summary>
    public async Task<(List<WorkspaceDetails> Workspaces, string? NextToken, bool HasMore)> GetWorkspaces(int limit, string? nextToken) =>
        await GetWorkspaceDetailsPageAfterCursor(x => true, limit, nextToken, "GetWorkspaces");

    /// <summary>
    /// One page of the WorkSpaces on litigation hold, in key order, for the API.
    /// </summary>
    public async Task<(List<WorkspaceDetails> Workspaces, string? NextToken, bool HasMore)> GetWorkspacesOnLitigationHold(int limit, string? nextToken) =>
        await GetWorkspaceDetailsPageAfterCursor(x => x.LitigationHold, limit, nextToken, "GetWorkspacesOnLitigationHold");

    /// <summary>
    /// Reads limit WorkSpaces matching the filter after the key the token holds (from the start
    /// when there is none or it does not decode). One row more is read to learn whether another
    /// page follows; NextToken then holds the page's last key, else it is null.
    /// </summary>
    private async Task<(List<WorkspaceDetails> Workspaces, string? NextToken, bool HasMore)> GetWorkspaceDetailsPageAfterCursor(
        Expression<Func<DirectoryWorkspace, bool>> filter, int limit, string? nextToken, string function)
    {
        try
        {
            var cursorCodec = new CursorCodec();
            var lastId = cursorCodec.TryDecode(nextToken, out var decoded) ? decoded : 0;

            using var db = _contextFactory.CreateDbContext();
            var rows = await db.DirectoryWorkspaces.AsNoTracking()
                .Where(filter)
                .Where(x => x.DirectoryWorkspaceId > lastId)
                .OrderBy(x => x.DirectoryWorkspaceId)
                .Take(limit + 1)
                .ToListAsync();

            var hasMore = rows.Count > limit;
            var page = rows.Take(limit).ToList();
            var token = hasMore ? cursorCodec.Encode(page[^1].DirectoryWorkspaceId) : null;

            return (page.Select(x => new WorkspaceDetails
            {
                Account = x.Account,
                WorkSpId = x.WorkSpId,
                ComputerName = x.ComputerName,
                BundleId = x.BundleId,
                DirectoryId = x.DirectoryId,
                ErrorMessage = x.ErrorMessage,
                RunningMode = x.RunningMode,
                ComputeTypeName = x.ComputeTypeName,
                IpAddress = x.IpAddress,
                State = x.State,
                Protocol = x.Protocol,
                LastConnect = x.LastConnect,
                UnusedDays = x.UnusedDays,
                Username = x.Username,
                Region = x.Region,
                AP = x.AP,
                AM = x.AM,
                AutoChangePending = x.AutoChangePending,
                ChangeTypeTo = x.ChangeTypeTo,
                SecondaryWorkSpace = x.SecondaryWorkSpace,
                RebootHour = x.Reboothour
            }).ToList(), token, hasMore);
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to page WorkSpaces: " + ex.Message, "WorkspacesService", function, LoggingSeverity.Error, ex, LogSource.Api);
            return (new List<WorkspaceDetails>(), null, false);
        }
    }

    /// <summary>
    /// The WorkSpaces whose user e-mail is this address, case ignored; primaries first.
    /// </summary>
    public async Task<List<DirectoryWorkspace>> GetWorkspacesByEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return new List<DirectoryWorkspace>();
        }

        try
        {
            var mail = email.Trim().ToLower();
            using var db = _contextFactory.CreateDbContext();
            return await db.DirectoryWorkspaces.AsNoTracking()
                .Where(x => x.Email.ToLower() == mail)
                .OrderBy(x => x.SecondaryWorkSpace)
                .ThenBy(x => x.ComputerName)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to find WorkSpaces by e-mail: " + ex.Message, "WorkspacesService", "GetWorkspacesByEmail", LoggingSeverity.Error, ex);
            return new List<DirectoryWorkspace>();
        }
    }

    /// <summary>
    /// The WorkSpaces of a signed-in login, case ignored; primaries first. A "DOMAIN\sam" login
    /// matches the username as held; a bare sam matches it under any domain, or alone.
    /// </summary>
    public async Task<List<DirectoryWorkspace>> GetWorkspacesByLogin(string loginName)
    {
        if (string.IsNullOrWhiteSpace(loginName))
        {
            return new List<DirectoryWorkspace>();
        }

        try
        {
            var login = loginName.Trim().ToLower();
            using var db = _contextFactory.CreateDbContext();
            var query = db.DirectoryWorkspaces.AsNoTracking();
            if (login.Contains('\\'))
            {
                query = query.Where(x => x.Username.ToLower() == login);
            }
            else
            {
                var underAnyDomain = "\\" + login;
                query = query.Where(x => x.Username.ToLower() == login || x.Username.ToLower().EndsWith(underAnyDomain));
            }

            return await query
                .OrderBy(x => x.SecondaryWorkSpace)
                .ThenBy(x => x.ComputerName)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to find WorkSpaces by login: " + ex.Message, "WorkspacesService", "GetWorkspacesByLogin", LoggingSeverity.Error, ex);
            return new List<DirectoryWorkspace>();
        }
    }

    /// <summary>
    /// How many WorkSpaces each bundle has in each account, region and directory, with the
    /// bundle's name (from the account's own copy of the bundle when it has one) and its image's
    /// name.
    /// </summary>
    public async Task<List<BundleOverviewDto>> GetBundleOverviewData()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            var counts = await db.DirectoryWorkspaces.AsNoTracking()
                .GroupBy(x => new { x.Account, x.Region, x.DirectoryId, x.BundleId })
                .Select(g => new { g.Key.Account, g.Key.Region, g.Key.DirectoryId, g.Key.BundleId, Count = g.Count() })
                .ToListAsync();

            var bundleIds = counts.Select(x => x.BundleId).Distinct().ToList();
            var bundles = await db.Bundles.AsNoTracking()
                .Where(x => bundleIds.Contains(x.BundleId))
                .Select(x => new { x.AccountId, x.BundleId, x.Name, x.ImageId })
                .ToListAsync();

            var imageIds = bundles.Select(x => x.ImageId).Where(x => x != null).Distinct().ToList();
            var images = await db.Images.AsNoTracking()
                .Where(x => imageIds.Contains(x.ImageId))
                .Select(x => new { x.ImageId, x.Name })
                .ToListAsync();

            return counts
                .Select(x =>
                {
                    var bundle = bundles.FirstOrDefault(b => b.BundleId == x.BundleId && b.AccountId == x.Account)
                                 ?? bundles.FirstOrDefault(b => b.BundleId == x.BundleId);
                    return new BundleOverviewDto
                    {
                        Account = x.Account,
                        Region = x.Region,
                        Directory = x.DirectoryId,
                        BundleId = x.BundleId,
                        BundleName = bundle?.Name,
                        ImageName = images.FirstOrDefault(i => i.ImageId == bundle?.ImageId)?.Name,
                        WorkSpaceCount = x.Count
                    };
                })
                .OrderBy(x => x.Account)
                .ThenBy(x => x.Region)
                .ThenBy(x => x.Directory)
                .ThenBy(x => x.BundleName)
                .ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read the bundle overview: " + ex.Message, "WorkspacesService", "GetBundleOverviewData", LoggingSeverity.Error, ex);
            return new List<BundleOverviewDto>();
        }
    }

    /// <summary>
    /// The WorkSpaces the user's roles may see whose directory user is disabled.
    /// </summary>
    public async Task<List<DirectoryWorkspace>> GetAdDisabledWorkspaces(string username)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var query = new DirectoryWorkspaceRoleFilter(db).FilterQuery(db.DirectoryWorkspaces.AsNoTracking(), username);
            return await query.Where(x => x.ADEnabled == false).OrderBy(x => x.Username).ToListAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list AD-disabled WorkSpaces: " + ex.Message, "WorkspacesService", "GetAdDisabledWorkspaces", LoggingSeverity.Error, ex);
            return new List<DirectoryWorkspace>();
        }
    }

    /// <summary>
    /// WorkSpaces per client product, platform and version, from each account's access log group
    /// (AWSAccount.LogGroup) in every region it has WorkSpaces in, each WorkSpace counted under its
    /// latest client; the regions of one account are added together. Largest count first.
    /// </summary>
    public async Task<List<WorkspaceClientVersionSummaryDto>> GetClientOverviewData()
    {
        var rows = new List<WorkspaceClientVersionSummaryDto>();
        try
        {
            foreach (var logGroup in await GetClientAccessLogGroups(null))
            {
                rows.AddRange(await _amazonCloudWatchService.GetWorkspaceClientVersions(logGroup.Account, logGroup.Region, logGroup.LogGroup));
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read the client overview: " + ex.Message, "WorkspacesService", "GetClientOverviewData", LoggingSeverity.Error, ex);
        }

        return rows
            .GroupBy(x => new { x.Account, x.Platform, x.ClientProduct, x.ClientVersion })
            .Select(g => new WorkspaceClientVersionSummaryDto
            {
                Account = g.Key.Account,
                Platform = g.Key.Platform,
                ClientProduct = g.Key.ClientProduct,
                ClientVersion = g.Key.ClientVersion,
                WorkspaceCount = g.Sum(x => x.WorkspaceCount),
                EventCount = g.Sum(x => x.EventCount),
                LastSeen = g.Max(x => x.LastSeen)
            })
            .OrderByDescending(x => x.WorkspaceCount)
            .ThenBy(x => x.Account)
            .ToList();
    }

    /// <summary>
    /// The WorkSpaces of one account whose latest client is this product, platform and version,
    /// from its access log group in every region it has WorkSpaces in; newest first.
    /// </summary>
    public async Task<List<WorkspaceClientDetailRow>> GetClientOverviewDetails(string accountId, string clientProduct, string platform, string clientVersion)
    {
        var rows = new List<WorkspaceClientDetailRow>();
        try
        {
            foreach (var logGroup in await GetClientAccessLogGroups(accountId))
            {
                rows.AddRange(await _amazonCloudWatchService.GetClientDetailsForVersionAsync(logGroup.Account, logGroup.Region, logGroup.LogGroup, clientProduct, platform, clientVersion));
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read the client overview details: " + ex.Message, "WorkspacesService", "GetClientOverviewDetails", LoggingSeverity.Error, ex);
        }

        return rows.OrderByDescending(x => x.LastSeen).ToList();
    }

    /// <summary>
    /// Every WorkSpace seen in any account's access log group with its latest client; newest first.
    /// </summary>
    public async Task<List<WorkspaceClientDetailRow>> GetClientOverviewDetailsForAll()
    {
        var rows = new List<WorkspaceClientDetailRow>();
        try
        {
            foreach (var logGroup in await GetClientAccessLogGroups(null))
            {
                rows.AddRange(await _amazonCloudWatchService.GetClientDetailsForAllAsync(logGroup.Account, logGroup.Region, logGroup.LogGroup));
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read the client details: " + ex.Message, "WorkspacesService", "GetClientOverviewDetailsForAll", LoggingSeverity.Error, ex);
        }

        return rows.OrderByDescending(x => x.LastSeen).ToList();
    }

    /// <summary>
    /// The access log group of every account that names one (or of accountId alone), once for each
    /// region the account has WorkSpaces in.
    /// </summary>
    private async Task<List<(string Account, string Region, string LogGroup)>> GetClientAccessLogGroups(string accountId)
    {
        using var db = _contextFactory.CreateDbContext();

        var accounts = await db.AWSAccounts.AsNoTracking()
            .Where(x => x.LogGroup != null && x.LogGroup != "" && (accountId == null || x.AccountId == accountId))
            .Select(x => new { x.AccountId, x.LogGroup })
            .ToListAsync();

        var accountIds = accounts.Select(x => x.AccountId).ToList();
        var regions = await db.DirectoryWorkspaces.AsNoTracking()
            .Where(x => accountIds.Contains(x.Account) && x.Region != null && x.Region != "")
            .Select(x => new { x.Account, x.Region })
            .Distinct()
            .ToListAsync();

        return accounts
            .SelectMany(a => regions.Where(r => r.Account == a.AccountId).Select(r => (a.AccountId, r.Region, a.LogGroup)))
            .ToList();
    }

    /// <summary>
    /// The region (from the Regions table, those with coordinates) nearest to where the login
    /// address is, and how far it is. The address is placed from the location cache, else by the
    /// IP lookup, whose answer is then cached. Null when it cannot be placed or no region has
    /// coordinates.
    /// </summary>
    public async Task<RegionDistanceResult?> GeDistanceToRegion(string loginIpAddress)
    {
        if (string.IsNullOrWhiteSpace(loginIpAddress))
        {
            return null;
        }

        try
        {
            using var db = _contextFactory.CreateDbContext();

            var place = await db.LocationCaches.AsNoTracking()
                .Where(x => x.IpAddress == loginIpAddress)
                .OrderByDescending(x => x.UpdatedDate)
                .Select(x => new { x.Latitude, x.Longitude })
                .FirstOrDefaultAsync();

            if (place == null)
            {
                var location = await _amazonCoreService.GetCountryFromIPAsync(loginIpAddress);
                if (location == null)
                {
                    return null;
                }

                db.LocationCaches.Add(location);
                await db.SaveChangesAsync();
                place = new { location.Latitude, location.Longitude };
            }

            var regions = await db.Regions.AsNoTracking()
                .Where(x => x.Latitude != null && x.Longitude != null)
                .Select(x => new { x.SystemName, x.RegionName, Latitude = x.Latitude.Value, Longitude = x.Longitude.Value })
                .ToListAsync();

            var nearest = regions
                .Select(x => new { Name = x.SystemName ?? x.RegionName, Distance = GreatCircleDistanceKm(place.Latitude, place.Longitude, x.Latitude, x.Longitude) })
                .OrderBy(x => x.Distance)
                .FirstOrDefault();

            return nearest == null ? null : new RegionDistanceResult { RegionName = nearest.Name, DistanceKm = Math.Round(nearest.Distance, 2) };
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Unable to find the region nearest {loginIpAddress}: {ex.Message}", "WorkspacesService", "GeDistanceToRegion", LoggingSeverity.Warning, ex);
            return null;
        }
    }

    /// <summary>
    /// Haversine distance over a sphere of the earth's mean radius (6371 km), the figure SQL
    /// Server's geography distance comes close to.
    /// </summary>
    private static double GreatCircleDistanceKm(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        const double earthRadiusKm = 6371d;
        static double Radians(double degrees) => degrees * Math.PI / 180d;

        var dLat = Radians(latitude2 - latitude1);
        var dLon = Radians(longitude2 - longitude1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(Radians(latitude1)) * Math.Cos(Radians(latitude2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return earthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>
    /// The WorkSpaces of AD-integrated directories that hold no e-mail address (the same rule as
    /// the dashboard tile's count).
    /// </summary>
    public async Task<List<WorkspaceNoEmail>> GetWorkspacesNoEmail()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var directoryIds = await db.DirectoryAccounts.AsNoTracking()
                .Where(x => x.ADIntegrated)
                .Select(x => x.DirectoryId)
                .ToListAsync();

            var workspaces = await db.DirectoryWorkspaces.AsNoTracking()
                .Where(x => (x.Email == null || x.Email == "") && directoryIds.Contains(x.DirectoryId))
                .OrderBy(x => x.Username)
                .ToListAsync();

            return workspaces.Select(x => new WorkspaceNoEmail
            {
                DirectoryWorkspaceId = x.DirectoryWorkspaceId,
                WorkSpId = x.WorkSpId,
                ComputerName = x.ComputerName,
                Username = x.Username,
                Name = x.DisplayName?.Trim(),
                DirectoryId = x.DirectoryId,
                Region = x.Region,
                State = x.State
            }).ToList();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to list WorkSpaces without e-mail: " + ex.Message, "WorkspacesService", "GetWorkspacesNoEmail", LoggingSeverity.Error, ex);
            return new List<WorkspaceNoEmail>();
        }
    }

    /// <summary>
    /// After the compute type was changed by hand: the hot/cold streak starts again and no
    /// automatic change stays pending (as a change through the lifecycle service leaves it).
    /// </summary>
    public async Task ResetAlertCountChangeType(string id)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == id);
            if (workspace == null)
            {
                return;
            }

            workspace.AlertCount = 0;
            workspace.ChangeTypeTo = null;
            workspace.AutoChangePending = false;
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Unable to reset the alert count of {id}: {ex.Message}", "WorkspacesService", "ResetAlertCountChangeType", LoggingSeverity.Error, ex);
        }
    }

    /// <summary>
    /// For each spike window, the processes the agent reported from this desktop (instanceId is
    /// matched as its computer name, as the advisor passes it, or as its instance id) during the
    /// window: the top five by CPU and by memory, and the three likeliest causes of the window's
    /// category with how much of the spike they were present for. Window times are UTC; the
    /// samples are held in server local time.
    /// </summary>
    public async Task<IReadOnlyList<ProcessEvidenceSummary>> GetProcessEvidenceAsync(string instanceId, IReadOnlyList<MetricSpikeWindow>? spikeWindows, CancellationToken cancellationToken = default)
    {
        var summaries = new List<ProcessEvidenceSummary>();
        if (string.IsNullOrEmpty(instanceId) || spikeWindows == null || spikeWindows.Count == 0)
        {
            return summaries;
        }

        try
        {
            using var db = _contextFactory.CreateDbContext();
            foreach (var window in spikeWindows)
            {
                var from = window.StartUtc.ToLocalTime().DateTime;
                var to = window.EndUtc.ToLocalTime().DateTime;

                var samples = await db.WorkspaceProcesses.AsNoTracking()
                    .Where(x => (x.ComputeTypeName == instanceId || x.InstanceId == instanceId) && x.CreatedDate >= from && x.CreatedDate <= to)
                    .Select(x => new { x.ProcessName, x.ProcessUsername, x.ProcessorUsage, x.MemoryUsage, x.ProcessCount, x.CreatedDate })
                    .ToListAsync(cancellationToken);

                var totalSamples = samples.Select(x => x.CreatedDate).Distinct().Count();
                var processes = samples
                    .GroupBy(x => x.ProcessName)
                    .Select(g => new ProcessContributorSummary
                    {
                        ProcessName = g.Key,
                        ProcessUsername = g.OrderByDescending(x => x.CreatedDate).Select(x => x.ProcessUsername).FirstOrDefault(),
                        SampleCount = g.Select(x => x.CreatedDate).Distinct().Count(),
                        MaxProcessorUsage = g.Max(x => (int)x.ProcessorUsage),
                        AverageProcessorUsage = g.Average(x => (double)x.ProcessorUsage),
                        MaxMemoryBytes = g.Max(x => x.MemoryUsage),
                        AverageMemoryBytes = g.Average(x => (double)x.MemoryUsage),
                        MaxProcessCount = g.Max(x => (int)x.ProcessCount),
                        AverageProcessCount = g.Average(x => (double)x.ProcessCount)
                    })
                    .ToList();

                var isMemory = window.Category is AdvisorIssueCategory.Memory or AdvisorIssueCategory.MemoryPressure;
                var category = window.Category.ToString();

                var suspected = (isMemory
                        ? processes.OrderByDescending(x => x.AverageMemoryBytes)
                        : processes.OrderByDescending(x => x.AverageProcessorUsage))
                    .Take(3)
                    .Select(x => DescribeSuspectedProcess(x, category, isMemory, totalSamples))
                    .ToList();

                summaries.Add(new ProcessEvidenceSummary
                {
                    RelatedIssueCategory = category,
                    WindowStartUtc = window.StartUtc,
                    WindowEndUtc = window.EndUtc,
                    TopCpuProcesses = processes.OrderByDescending(x => x.MaxProcessorUsage).ThenByDescending(x => x.AverageProcessorUsage).Take(5).ToList(),
                    TopMemoryProcesses = processes.OrderByDescending(x => x.MaxMemoryBytes).ThenByDescending(x => x.AverageMemoryBytes).Take(5).ToList(),
                    SuspectedContributors = suspected,
                    InterpretationHint = totalSamples == 0
                        ? "The agent reported no processes from this desktop during the window, so no process can be tied to it."
                        : $"{totalSamples} process sample(s) fall in the window. Suspects are ranked by average {(isMemory ? "memory" : "CPU")} during it; one present in most samples is the likelier cause."
                });
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read process evidence: " + ex.Message, "WorkspacesService", "GetProcessEvidenceAsync", LoggingSeverity.Error, ex);
        }

        return summaries;
    }

    /// <summary>
    /// A suspect's confidence follows how much of the spike it was present for: three quarters or
    /// more is High, two fifths or more Medium, less Low.
    /// </summary>
    private static SuspectedProcessContributor DescribeSuspectedProcess(ProcessContributorSummary process, string category, bool isMemory, int totalSamples)
    {
        const double bytesPerMb = 1024d * 1024d;
        var coverage = totalSamples == 0 ? 0d : Math.Round(100d * process.SampleCount / totalSamples, 1);

        return new SuspectedProcessContributor
        {
            ProcessName = process.ProcessName,
            Username = process.ProcessUsername,
            ProcessUsername = process.ProcessUsername,
            RelatedIssueCategory = category,
            SampleCount = process.SampleCount,
            MaxProcessorUsage = process.MaxProcessorUsage,
            AverageProcessorUsage = process.AverageProcessorUsage,
            MaxMemoryBytes = process.MaxMemoryBytes,
            AverageMemoryBytes = process.AverageMemoryBytes,
            MaxProcessCount = process.MaxProcessCount,
            AverageProcessCount = process.AverageProcessCount,
            SamplesDuringSpike = process.SampleCount,
            TotalSpikeSamples = totalSamples,
            SpikeSampleCoveragePercent = coverage,
            AverageCpuDuringSpike = Math.Round(process.AverageProcessorUsage, 1),
            MaxCpuDuringSpike = process.MaxProcessorUsage,
            AverageMemoryMbDuringSpike = Math.Round(process.AverageMemoryBytes / bytesPerMb, 1),
            MaxMemoryMbDuringSpike = Math.Round(process.MaxMemoryBytes / bytesPerMb, 1),
            Confidence = coverage >= 75 ? "High" : coverage >= 40 ? "Medium" : "Low",
            Reason = isMemory
                ? $"{process.ProcessName} was present in {process.SampleCount} of {totalSamples} samples of the spike, using {process.AverageMemoryBytes / bytesPerMb:0.#} MB on average (max {process.MaxMemoryBytes / bytesPerMb:0.#} MB)."
                : $"{process.ProcessName} was present in {process.SampleCount} of {totalSamples} samples of the spike, using {process.AverageProcessorUsage:0.#}% CPU on average (max {process.MaxProcessorUsage}%)."
        };
    }

    /// <summary>
    /// The processes on this computer that reached cpuThresholdPercent CPU at least once between
    /// start and end (compared with the samples' own clock, the server's local time, which is how
    /// the advisor passes them), highest peak first, with their CPU and memory over the period.
    /// </summary>
    public async Task<IReadOnlyList<AdvisorContributor>> GetCpuContributorsAsync(string computerName, DateTime startUtc, DateTime endUtc, double cpuThresholdPercent, CancellationToken cancellationToken = default)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var samples = await db.WorkspaceProcesses.AsNoTracking()
                .Where(x => x.ComputeTypeName == computerName && x.CreatedDate >= startUtc && x.CreatedDate <= endUtc)
                .Select(x => new { x.ProcessName, x.ProcessUsername, x.ProcessorUsage, x.MemoryUsage, x.ProcessCount, x.CreatedDate })
                .ToListAsync(cancellationToken);

            const double bytesPerMb = 1024d * 1024d;
            return samples
                .GroupBy(x => x.ProcessName)
                .Where(g => g.Max(x => x.ProcessorUsage) >= cpuThresholdPercent)
                .Select(g =>
                {
                    var maxCpu = (double)g.Max(x => x.ProcessorUsage);
                    var averageCpu = Math.Round(g.Average(x => (double)x.ProcessorUsage), 1);
                    return new AdvisorContributor
                    {
                        Type = "Process",
                        Name = g.Key,
                        Username = g.OrderByDescending(x => x.CreatedDate).Select(x => x.ProcessUsername).FirstOrDefault(),
                        Summary = $"{g.Key} peaked at {maxCpu:0.##}% CPU (average {averageCpu:0.##}%) over {g.Count()} samples.",
                        AverageCpuPercent = averageCpu,
                        MaxCpuPercent = maxCpu,
                        AverageMemoryMb = Math.Round(g.Average(x => x.MemoryUsage) / bytesPerMb, 1),
                        MaxMemoryMb = Math.Round(g.Max(x => x.MemoryUsage) / bytesPerMb, 1),
                        SampleCount = g.Count(),
                        MaxProcessCount = g.Max(x => (int)x.ProcessCount),
                        FirstSeenUtc = ProcessSampleTimeToUtc(g.Min(x => x.CreatedDate)),
                        LastSeenUtc = ProcessSampleTimeToUtc(g.Max(x => x.CreatedDate))
                    };
                })
                .OrderByDescending(x => x.MaxCpuPercent)
                .ThenByDescending(x => x.AverageCpuPercent)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to read CPU contributors: " + ex.Message, "WorkspacesService", "GetCpuContributorsAsync", LoggingSeverity.Error, ex);
            return Array.Empty<AdvisorContributor>();
        }
    }

    /// <summary>
    /// Process samples are held in server local time; the advisor's contributors carry UTC.
    /// </summary>
    private static DateTimeOffset ProcessSampleTimeToUtc(DateTime sampleTime) =>
        new DateTimeOffset(DateTime.SpecifyKind(sampleTime, DateTimeKind.Local)).ToUniversalTime();
}
