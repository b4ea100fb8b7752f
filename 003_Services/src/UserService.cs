/*
 * Reads and writes per-user data through short-lived Entity Framework contexts: user roles,
 * workspace-column and dashboard-tile display settings, workspace details, activity and
 * performance history, IP-location summaries, admin log entries and a portal configuration value.
 * Every public method creates its own context from the injected factory and disposes it on return,
 * so no tracked entities carry over between calls, and the entities it returns are detached.
 * Column settings are created with defaults on first read, while tile settings come back null
 * until a caller runs the separate create method. Paging, filtering and grouping are built as LINQ
 * queries and run in the database where the provider can translate them.
 */
using Models;
using Models.Context;
using Models.Dto;
using Models.Pagination;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Models.Filtering;

namespace Services;

/// <summary>
/// Holds no state but the context factory; each method works against its own context.
/// </summary>
public class UserService : IUserService
{
    /// <summary>
    /// A factory rather than one shared context lets each call own a fresh context; the setter is
    /// only used by the constructor here.
    /// </summary>
    private IDbContextFactory<WsmContext> _contextFactory { get; set; }

    public UserService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public WsmUser GetUser(Guid userId)
    {
        using var db = _contextFactory.CreateDbContext();
        // Returns null when no user has this Id.
        return db.Users.FirstOrDefault(x => x.Id == userId);
    }

    public List<string> GetRoles(Guid userId)
    {
        using var db = _contextFactory.CreateDbContext();
        // Two round trips: the role ids are loaded first, then the Contains list becomes an IN
        // filter on Roles; a user with no roles yields an empty list.
        var userRoles = db.UserRoles.Where(x => x.UserId == userId).Select(x => x.RoleId).ToList();
        return db.Roles.Where(x => userRoles.Contains(x.Id)).Select(x => x.Name).ToList();
    }

    public async Task<UserWorkspaceColumnConfiguration> GetUserWorkspaceColumnConfiguration(Guid userId)
    {
        using var db = _contextFactory.CreateDbContext();
        var result = await db.UserWorkspaceColumnConfigurations.FirstOrDefaultAsync(x => x.UserId == userId);
        // When the user has no row yet, a default one is inserted and saved before returning, so
        // this read can write to the database on first use.
        if (result is null)
        {
            result = await CreateDefaultColumnConfiguration(userId, db);
        }

        return result;
    }

    /// <summary>
    /// Uses the caller's context so the insert and save go through the same context as the lookup;
    /// properties not set in the initializer, such as Email or RootVolume, keep whatever initial
    /// values the model gives them.
    /// </summary>
    private async Task<UserWorkspaceColumnConfiguration> CreateDefaultColumnConfiguration(Guid userId, WsmContext db)
    {
        var configuration = new UserWorkspaceColumnConfiguration
        {
            UserId = userId,
            MmrDescription = true,
            WorkSpId = true,
            AccountId = true,
            Region = true,
            DirectoryId = true,
            ComputerName = true,
            RegCode = true,
            Username = true,
            Name = true,
            IpAddress = true,
            ComputeTypeName = true,
            RunningMode = true,
            State = true,
            Protocol = true,
            Agent = true
        };
        await db.UserWorkspaceColumnConfigurations.AddAsync(configuration);
        await db.SaveChangesAsync();
        return configuration;
    }

    /// <summary>
    /// Returns null when no row exists; unlike the column settings, nothing is created here, so
    /// callers must follow a null with CreateDefaultTileConfiguration.
    /// </summary>
    public UserTileConfiguration GetUserTileConfiguration(string userId)
    {
        using var db = _contextFactory.CreateDbContext();
        return db.UserTileConfigurations.FirstOrDefault(x => x.UserId == userId);
    }

    /// <summary>
    /// Inserts a new row each time it is called, without looking for an existing one; Anomalies is
    /// the only tile switched off by default.
    /// </summary>
    public UserTileConfiguration CreateDefaultTileConfiguration(string userId)
    {
        using var db = _contextFactory.CreateDbContext();
        var userRequest = new UserTileConfiguration
        {
            UserId = userId,
            Healthy = true,
            AlwaysOn = true,
            DisabledUser = true,
            AutoStop = true,
            AvailableIPs = true,
            Connected = true,
            Licenses = true,
            Orphaned = true,
            OutStandingTasks = true,
            Stopped = true,
            UnHealthy = true,
            Unused = true,
            Disconnects = true,
            StandbyWorkSpaces = true,
            Anomalies = false,
            HangfireHealth = true,
        };
        db.UserTileConfigurations.Add(userRequest);
        db.SaveChanges();
        return userRequest;
    }

    public void UpdateUserWorkspaceColumnConfiguration(UserWorkspaceColumnConfiguration request)
    {
        using var db = _contextFactory.CreateDbContext();
        // Update attaches the detached object and marks every property modified, so the whole row
        // is overwritten with the caller's values, not just the changed fields; the key on request
        // decides which row.
        db.UserWorkspaceColumnConfigurations.Update(request);
        db.SaveChanges();
    }

    public async Task ResetWorkspaceColumnConfiguration(Guid userId)
    {
        using var db = _contextFactory.CreateDbContext();
        // The entity is tracked by this context, so the assignments below are picked up by
        // SaveChangesAsync without an Update call.
        var userRequest = await db.UserWorkspaceColumnConfigurations.FirstOrDefaultAsync(x => x.UserId == userId);

        // With no row there is nothing to reset, and unlike the getter no default row is created.
        if (userRequest is null)
        {
            return;
        }

        // Leaves LastActivity as the only visible column among those assigned; WorkSpId,
        // AccountId, Region, DirectoryId, RegCode, Username, State, AutoProvisioned and Agent are
        // not assigned here and keep their stored values.
        userRequest.MmrDescription = false;
        userRequest.Name = false;
        userRequest.Email = false;
        userRequest.IpAddress = false;
        userRequest.ComputerName = false;
        userRequest.ComputeTypeName = false;
        userRequest.RunningMode = false;
        userRequest.RootVolume = false;
        userRequest.UserVolume = false;
        userRequest.RootVolumeEncryptionEnabled = false;
        userRequest.UserVolumeEncryptionEnabled = false;
        userRequest.CreatedDate = false;
        userRequest.LastActivity = true;
        userRequest.UnusedDays = false;
        userRequest.RebootTime = false;
        userRequest.Protocol = false;
        userRequest.DynamicTags = false;
        await db.SaveChangesAsync();
    }

    public async Task SelectAllUserWorkspaceColumnConfiguration(Guid userId)
    {
        using var db = _contextFactory.CreateDbContext();
        // Same lookup as the reset above: a missing row returns quietly and a found row is
        // tracked, so plain assignments are saved.
        var userRequest = await db.UserWorkspaceColumnConfigurations.FirstOrDefaultAsync(x => x.UserId == userId);

        if (userRequest is null)
        {
            return;
        }

        // Covers every column flag that any method in this class assigns, so it also turns back on
        // the flags the reset leaves alone.
        userRequest.MmrDescription = true;
        userRequest.WorkSpId = true;
        userRequest.AccountId = true;
        userRequest.Region = true;
        userRequest.DirectoryId = true;
        userRequest.ComputerName = true;
        userRequest.RegCode = true;
        userRequest.Username = true;
        userRequest.Name = true;
        userRequest.Email = true;
        userRequest.IpAddress = true;
        userRequest.ComputeTypeName = true;
        userRequest.RunningMode = true;
        userRequest.State = true;
        userRequest.RootVolume = true;
        userRequest.UserVolume = true;
        userRequest.RootVolumeEncryptionEnabled = true;
        userRequest.UserVolumeEncryptionEnabled = true;
        userRequest.CreatedDate = true;
        userRequest.LastActivity = true;
        userRequest.UnusedDays = true;
        userRequest.RebootTime = true;
        userRequest.AutoProvisioned = true;
        userRequest.Protocol = true;
        userRequest.Agent = true;
        userRequest.DynamicTags = true;
        await db.SaveChangesAsync();
    }

    public void UpdateUserTileConfiguration(UserTileConfiguration request)
    {
        using var db = _contextFactory.CreateDbContext();
        // Same whole-row overwrite as UpdateUserWorkspaceColumnConfiguration.
        db.UserTileConfigurations.Update(request);
        db.SaveChanges();
    }

    public async Task<List<UserInfoDto>> GetWorkspaceInformation(string username)
    {
        var result = new List<UserInfoDto>();
        using var db = _contextFactory.CreateDbContext();
        // Loads all of the user's workspaces, then issues two more queries per workspace, so a
        // user with three workspaces costs seven round trips.
        var workspaces = await db.DirectoryWorkspaces.Where(x => x.Username == username).ToListAsync();
        foreach (var workspace in workspaces)
        {
            // Takes a task for this workspace at step 600 or 601 with no ordering, so if several
            // match, whichever row the database returns first supplies the termination date.
            var workspaceTask = await db.PortalTasks.FirstOrDefaultAsync(x =>
                x.workspaceid == workspace.WorkSpId && (x.Step == 600 || x.Step == 601));
            var item = new UserInfoDto
            {
                UserName = username,
                WorkSpaceId = workspace.WorkSpId,
                LastActivity = workspace.LastConnect,
                SecondaryWorkSpace = workspace.SecondaryWorkSpace,
                CreatedDate = workspace.CreateDate,
                State = workspace.State,
                ComputerName = workspace.ComputerName,
                RegistrationCode = workspace.RegCode
            };
            var directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == workspace.DirectoryId);
            // A non-blank connection alias on the workspace's directory replaces the workspace's
            // own registration code; a missing directory or a blank alias keeps RegCode.
            if (directory is not null && !string.IsNullOrWhiteSpace(directory.ConnectionAlias))
            {
                item.RegistrationCode = directory.ConnectionAlias;
            }

            // TerminationDate keeps its default when no matching task exists.
            if (workspaceTask is not null)
            {
                item.TerminationDate = workspaceTask.ActionDateTime;
            }

            result.Add(item);
        }

        return result;
    }

    public async Task<List<UserInfo24Dto>> Get24HourActivity()
    {
        // Local server time minus 24 hours; stored times are compared against it as they are, with
        // no time-zone conversion.
        var fromDate = DateTime.Now.AddDays(-1);
        using var db = _contextFactory.CreateDbContext();
        // Returns every user's stats in the window, unordered.
        var result = await db.Stats.Where(x => x.Updatetime >= fromDate).Select(x => new UserInfo24Dto
        {
            UserName = x.Username,
            ComputerName = x.ComputeTypeName,
            Timestamp = x.Updatetime,
            Processor = x.ProcessorInUse,
            Memory = x.MemoryInUse
        }).ToListAsync();
        return result;
    }

    public async Task<List<WorkspaceActivity>> GetUserActivityData(string username, DateTime date)
    {
        using var db = _contextFactory.CreateDbContext();
        // Comparing .Date on both sides matches any time on the same calendar day as date,
        // ignoring its time part; results are sorted oldest first.
        return await db.Activities.Where(x => x.Username == username && x.ActivityTime.Date == date.Date)
            .OrderBy(x => x.ActivityTime).ToListAsync();
    }

    public async Task<List<Stat>> GetStatData(string username, DateTime date)
    {
        using var db = _contextFactory.CreateDbContext();
        // Same day matching as the activity query, oldest first.
        return await db.Stats.Where(x => x.Username == username && x.Updatetime.Date == date.Date)
            .OrderBy(x => x.Updatetime).ToListAsync();
    }

    public async Task<List<WorkspaceStartupMetric>> GetUserStartupData(string username, DateTime date)
    {
        using var db = _contextFactory.CreateDbContext();
        // Filters on the baseline's day and sorts newest first, the reverse of the two queries
        // above.
        return await db.WorkspaceStartupMetrics.Where(x => x.Username == username && x.BaselineUtc.Date == date.Date)
            .OrderByDescending(x => x.BaselineUtc).ToListAsync();
    }

    public async Task<WsmPaginatedResponse<ActivityDto>> GetFilteredOrderedUserActivityList(
        UserActivityDataRequest request)
    {
        using var db = _contextFactory.CreateDbContext();
        var result = new WsmPaginatedResponse<ActivityDto>();
        // AsQueryable keeps the query composable, so each optional filter below adds a Where
        // before anything runs.
        var matches = db.Activities.AsQueryable();
        // Search is a substring match on any of three columns; the Username filter next narrows
        // further with an exact match, and the two combine with AND.
        if (!string.IsNullOrEmpty(request?.Filter?.Search))
        {
            matches = matches.Where(x => x.Username.Contains(request.Filter.Search)
                                         || x.Activity.Contains(request.Filter.Search)
                                         || x.ComputeTypeName.Contains(request.Filter.Search)
            );
        }

        if (!string.IsNullOrEmpty(request?.Filter?.Username))
        {
            matches = matches.Where(x => x.Username == request.Filter.Username);
        }

        // Only "Username" honours SortDir, where "asc" gives ascending and any other value
        // descending; any other non-empty Sort orders newest activity first, and an empty Sort
        // applies no ordering before paging.
        if (!string.IsNullOrEmpty(request?.Filter?.Sort))
        {
            matches = request.Filter.Sort == "Username"
                ? request.Filter.SortDir == "asc"
                    ? matches.OrderBy(x => x.Username)
                    : matches.OrderByDescending(x => x.Username)
                : matches.OrderByDescending(x => x.ActivityTime);
        }

        // Counts the filtered rows before paging, as a separate synchronous query, so TotalRecords
        // covers all pages.
        result.TotalRecords = matches.Count();
        result.RecordsDisplayed = request.RecordsDisplayed;
        result.PageNumber = request.PageNumber;

        // PageNumber is 1-based: with PageNumber 3 and RecordsDisplayed 25, Skip is 50 and rows 51
        // to 75 are returned.
        var y = await matches.Skip((request.PageNumber - 1) * request.RecordsDisplayed)
            .Take(request.RecordsDisplayed)
            .Select(x => new ActivityDto
            {
                ActivityDescription = x.Activity,
                ActivityTime = x.ActivityTime.ToString("dd/MM/yyyy HH:mm:ss"),
                ComputeTypeName = x.ComputeTypeName,
                Username = x.Username,
                Id = x.Id
            }).ToListAsync();
        result.Result = y;

        return result;
    }
    
    /// <summary>
    /// Exports every activity row, or only one user's rows when username is non-empty, newest first
    /// and without paging.
    /// </summary>
    public async Task<List<ActivityDto>> GetActivityForExport(string? username)
    {
        using var db = _contextFactory.CreateDbContext();
        var matches = db.Activities.AsQueryable();
        if (!string.IsNullOrEmpty(username))
        {
            matches = matches.Where(x => x.Username == username);
        }

        matches = matches.OrderByDescending(x => x.ActivityTime);

        var result = await matches.Select(x => new ActivityDto
            {
                ActivityDescription = x.Activity,
                ActivityTime = x.ActivityTime.ToString("dd/MM/yyyy HH:mm:ss"),
                ComputeTypeName = x.ComputeTypeName,
                Username = x.Username,
                Id = x.Id
            }).ToListAsync();
        return result;
    }
    
    /// <summary>
    /// Overload by start time: returns rows at or after fromDate, newest first.
    /// </summary>
    public async Task<List<ActivityDto>> GetActivityForExport(DateTime fromDate)
    {
        using var db = _contextFactory.CreateDbContext();
        // Raw columns are projected first so the time formatting and null defaults below run in
        // memory after the query.
        var activityRows = await (from activity in db.Activities
                where activity.ActivityTime >= fromDate
                orderby activity.ActivityTime descending
                select new
                {
                    activity.Id,
                    activity.ComputeTypeName,
                    activity.Username,
                    ActivityDescription = activity.Activity,
                    activity.ActivityTime,
                    LoginIpAddress = activity.LoginIpAddress,
                    Location = activity.Location
                })
            .ToListAsync();

        // Null IP addresses become empty strings and null locations become "Unknown".
        var result = activityRows.Select(x => new ActivityDto
        {
            Id = x.Id,
            ComputeTypeName = x.ComputeTypeName,
            Username = x.Username,
            ActivityDescription = x.ActivityDescription,
            ActivityTime = x.ActivityTime.ToString("dd/MM/yyyy HH:mm:ss"),
            LoginIpAddress = x.LoginIpAddress ?? string.Empty,
            Location = x.Location ?? "Unknown"
        }).ToList();

        return result;
    }
    
    public async Task<List<string>> GetActivityUsers()
    {
        using var db = _contextFactory.CreateDbContext();
        // Distinct user names from the activity table, sorted ascending.
        return await db.Activities.Select(x => x.Username).Distinct().OrderBy(x=>x).ToListAsync();
    }


    public async Task<List<IpLocationCacheDto>> GetLocationCacheData()
    {
        using var db = _contextFactory.CreateDbContext();
        // Inner join on login IP: workspaces with no cache entry are dropped, and one row is
        // produced per workspace, so an IP shared by two workspaces appears twice.
        return await db.DirectoryWorkspaces.Join(db.LocationCaches, workspace => workspace.LoginIpAddress,
            location =>
                location.IpAddress, (workspace, location) => new IpLocationCacheDto
                {
                    IpAddress = workspace.LoginIpAddress,
                    Region = location.Region,
                    Country = location.Country,
                    Latitude = location.Latitude,
                    Longitude = location.Longitude
                }).ToListAsync();
    }

    public async Task<List<IpLocationCacheDto>> GetCountryCacheData(string countryCode)
    {
        using var db = _contextFactory.CreateDbContext();
        // Same join as GetLocationCacheData, narrowed to an exact country code and sorted by
        // Username, then location region, then city.
        return await db.DirectoryWorkspaces.Join(db.LocationCaches, workspace => workspace.LoginIpAddress,
            location =>
                location.IpAddress, (workspace, location) => new 
                {
                    IpAddress = workspace.LoginIpAddress,
                    Region = location.Region,
                    Country = location.Country,
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    City = location.City,
                    Username = workspace.Username,
                    AwsRegion = workspace.Region,
                    CountryCode = location.CountryCode
                })
            .Where(x => x.CountryCode == countryCode)
            .Select(x=> new IpLocationCacheDto
            {
                IpAddress = x.IpAddress,
                Region = x.Region,
                Country = x.Country,
                Latitude = x.Latitude,
                Longitude = x.Longitude,
                City = x.City,
                Username = x.Username,
                AwsRegion = x.AwsRegion
            })
            .OrderBy(x=>x.Username).ThenBy(x=>x.Region).ThenBy(x=>x.City)
            .ToListAsync();
    }

    public async Task<List<LocationRegionTotal>> GetLocationSummaryCount()
    {
        using var db = _contextFactory.CreateDbContext();
        // Counts joined workspace rows per City, Region, Country and CountryCode, leaving out rows
        // whose cache entry has a null CountryCode; three workspaces whose login IPs resolve to
        // the same city give one entry with Count 3.
        return await db.LocationCaches.Join(db.DirectoryWorkspaces, location => location.IpAddress,
            workspace =>
                workspace.LoginIpAddress, (location, workspace) => new
                {
                    location.City,
                    location.Region,
                    location.Country,
                    location.CountryCode
                }).Where(x => x.CountryCode != null)
            .GroupBy(l => new { l.City, l.Region, l.Country, l.CountryCode })
            .Select(group => new LocationRegionTotal
            {
                City = group.Key.City,
                Region = group.Key.Region,
                Country = group.Key.Country,
                CountryCode = group.Key.CountryCode,
                Count = group.Count()
            })
            .OrderBy(x => x.Region).ThenBy(x => x.City)
            .ToListAsync();
    }

    public async Task<List<LocationRegionTotal>> GetCountrySummaryCount(string countryCode)
    {
        using var db = _contextFactory.CreateDbContext();
        // Like the summary above but for one country and without City in the key, so all cities in
        // a region add up into one count; sorted by country, then region.
        return await db.LocationCaches.Join(db.DirectoryWorkspaces, location => location.IpAddress, workspace =>
                workspace.LoginIpAddress, (location, workspace) => new
                {
                    location.Region,
                    location.Country,
                    location.CountryCode
                }).Where(x => x.CountryCode == countryCode)
            .GroupBy(l => new { l.Region, l.Country, l.CountryCode })
            .Select(group => new LocationRegionTotal
            {
                Region = group.Key.Region,
                Country = group.Key.Country,
                CountryCode = group.Key.CountryCode,
                Count = group.Count()
            }).OrderBy(x => x.Country).ThenBy(x => x.Region)
            .ToListAsync();
    }

    public async Task<List<WsmLogDto>> GetAdminActivity(int numberOfActivities)
    {
        var result = new List<WsmLogDto>();
        using var db = _contextFactory.CreateDbContext();
        // Distinct user names, in whatever order the database returns them; that order decides the
        // grouping of the combined result.
        var items = await db.Users.Select(x => x.UserName).Distinct().ToListAsync();
        foreach (var user in items)
        {
            // One query per user, taking at most numberOfActivities of that user's log entries,
            // highest Id first; four users with numberOfActivities 5 give at most 20 entries.
            // LogDateTime uses default ToString formatting, not the fixed pattern of the activity
            // methods.
            var activities = await db.WsmLogs.Where(x => x.EventBy == user).OrderByDescending(x => x.Id)
                .Take(numberOfActivities)
                .Select(x => new WsmLogDto
                {
                    Id = x.Id,
                    EventName = x.EventName,
                    EventBy = x.EventBy,
                    Message = x.Message,
                    User = x.User,
                    WorkSpace = x.WorkSpace,
                    LogDateTime = x.LogDateTime.ToString()
                })
                .ToListAsync();
            result.AddRange(activities);
        }

        return result;
    }

    /// <summary>
    /// Deletes only the workspace's database row and reports the outcome as text: "WorkSpace Not
    /// Found", "Success", or "Failed" for any exception, including a failed save.
    /// </summary>
    public async Task<string> RemoveWorkSpaceDbEntry(string workSpaceId)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == workSpaceId);
            if (workspace is null)
            {
                return "WorkSpace Not Found";
            }

            db.DirectoryWorkspaces.Remove(workspace);
            await db.SaveChangesAsync();
            return "Success";
        }
        catch
        {
            return "Failed";
        }
    }

    public async Task<string> GetApiKey()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            // Returns the Id of the first configuration row as text; with an empty table setting
            // is null, the dereference throws, and the catch turns that into "Failed", as it does
            // for any other exception.
            var setting = await db.PortalConfiguration.FirstOrDefaultAsync();
            return setting.Id.ToString();
        }
        catch
        {
            return "Failed";
        }
    }
}
