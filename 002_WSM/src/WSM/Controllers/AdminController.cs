/*
 * Serves the admin dashboard, its tiles and the audit log for users who pass the admin navigation
 * policy. Index builds the page model from the user's tile layout and several configuration
 * figures. Each tile is then fetched separately through FetchTile, which turns a tile key into an
 * AdminTile partial view. Most tiles read one WorkspaceStats snapshot that GetWorkspaceStats keeps
 * in the memory cache for five minutes under the "WorkspaceStats" key.
 * GetWorkspaceStatsCacheStatus reads that same key without filling it. FetchJsonAuditLogData
 * returns filtered, paged audit entries as JSON.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using Services;
using Services.AmazonWsm;
using System.Text.Json;
using WSM.Filters;
using WSM.Helpers;
using WSM.ViewModels.Admin;

namespace WSM.Controllers
{
    /// <summary>
    /// ServiceFilter resolves ConfigurationCheckFilter from dependency injection, so that filter
    /// must be registered in the container or every action here fails. The Authorize policy applies
    /// to all actions, including the JSON endpoints.
    /// </summary>
    [Authorize(Policy = "Permissions.Navigation.Admin")]
    [ServiceFilter(typeof(ConfigurationCheckFilter))]
    public class AdminController : WsmController
    {
        private readonly ILoggingService _loggingService;
        private readonly IUserService _userService;
        private readonly IConfigurationService _configurationService;
        private readonly ITaskService _taskService;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonServiceFactory _amazonServiceFactory;
        private readonly IWorkspacesService _workspacesService;
        private readonly IResourcesService _resourcesService;
        private readonly ICostOptimiserService _costOptimiserService;
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Some dependencies come through the shared IServiceBundle that is also passed to the base
        /// controller. The task, Amazon, resource, cost-optimiser and cache services are injected
        /// directly.
        /// </summary>
        public AdminController(
            IServiceBundle serviceBundle,
            ITaskService taskService,
            IAmazonCoreService amazonCoreService,
            IAmazonServiceFactory amazonServiceFactory,
            IResourcesService resourcesService,
            ICostOptimiserService costOptimiserService,
            IMemoryCache cache) : base(serviceBundle)
        {
            _loggingService = serviceBundle.LoggingService;
            _userService = serviceBundle.UserService;
            _configurationService = serviceBundle.ConfigurationService;
            _taskService = taskService;
            _amazonCoreService = amazonCoreService;
            _amazonServiceFactory = amazonServiceFactory;
            _workspacesService = serviceBundle.WorkspacesService;
            _resourcesService = resourcesService;
            _costOptimiserService = costOptimiserService;
            _cache = cache;
        }

        /// <summary>
        /// The incoming view model is bound from the request and then filled in. The tile layout
        /// comes first: a user with no saved layout gets a default one created on this request, so
        /// later visits find it. The four configuration values are awaited one after another, not
        /// in parallel.
        /// </summary>
        public async Task<IActionResult> Index(IndexViewModel model)
        {
            var tileConfig = _userService.GetUserTileConfiguration(UserId);
            if (tileConfig == null)
            {
                tileConfig = _userService.CreateDefaultTileConfiguration(UserId);
            }

            model.TileConfiguration = tileConfig;

            model.Config = await _configurationService.GetConfiguration();
            model.DatabaseDiskspace = await _configurationService.GetPercentageSqlFree();
            model.ErrorCount = await _configurationService.GetPersonalErrorCount();
            model.Terminations = await _configurationService.GetTerminationsDue();

            return View(model);
        }

        /// <summary>
        /// Cache-aside read of the workspace statistics. A hit returns the stored snapshot. A miss
        /// calls the Amazon workspace details service, wraps the result with its creation and
        /// expiry times, and stores it for five minutes. Because the method is public on a
        /// controller, MVC can also route to it and serialize the stats as JSON. FetchTile calls it
        /// directly.
        /// </summary>
        public async Task<WorkspaceStats> GetWorkspaceStats()
        {
            // The null check keeps a null stored under the key from being treated as a hit. In
            // that case the stats are fetched again and the key is overwritten.
            if (_cache.TryGetValue("WorkspaceStats", out CacheEntry<WorkspaceStats>? cacheEntry) && cacheEntry != null)
            {
                return cacheEntry.Value;
            }
            else
            {
                var value = await _amazonServiceFactory.AmazonWorkspaceDetailsService.GetWorkspaceStats();
                // Local time is used for CreatedAt, ExpiresAt and the cache's absolute expiration,
                // so all three agree. For example, a fill at 10:00 expires at 10:05.
                var now = DateTime.Now;
                var expiry = now.AddMinutes(5);

                var newCacheEntry = new CacheEntry<WorkspaceStats>
                {
                    Value = value,
                    CreatedAt = now,
                    ExpiresAt = expiry
                };

                // Absolute expiration means the entry is dropped five minutes after it is created,
                // however often it is read. A snapshot is never older than that when served.
                _cache.Set("WorkspaceStats", newCacheEntry, new MemoryCacheEntryOptions
                {
                    AbsoluteExpiration = expiry
                });

                return value;
            }
        }

        // Helper method to check cache status without triggering cache population
        public IActionResult GetWorkspaceStatsCacheStatus()
        {
            // Reads the same "WorkspaceStats" key as GetWorkspaceStats but never calls the
            // service. The client can ask how fresh the cached stats are without starting an
            // Amazon query.
            if (_cache.TryGetValue("WorkspaceStats", out CacheEntry<WorkspaceStats>? cacheEntry) && cacheEntry != null)
            {
                // TimeRemaining is cast to int, which drops the fraction: 12.7 seconds reports as
                // 12. Math.Max turns any negative remainder into 0, so an entry at or past its
                // expiry reports 0 rather than a negative count.
                return Json(new
                {
                    isCached = true,
                    timeRemainingSeconds = Math.Max(0, (int)cacheEntry.TimeRemaining.TotalSeconds)
                });
            }
            else
            {
                // With no cached entry, the reply has the same shape as a hit, with isCached false
                // and zero seconds, so the client can read both cases the same way.
                return Json(new
                {
                    isCached = false,
                    timeRemainingSeconds = 0
                });
            }
        }

        /// <summary>
        /// Builds one dashboard tile for the given key. The tile starts as an error tile linking to
        /// the error logs. It stays that way when the key matches no case, or when anything throws
        /// before a case assigns its own tile. Either way the caller still gets a renderable
        /// partial, named after the key with " - Check Logs".
        /// </summary>
        public async Task<IActionResult> FetchTile(string tile)
        {
            AdminTile AdminTile;
            AdminTile = new AdminTile()
            {
                TileType = AdminTileType.Listed,
                IconClass = "fa-duotone fa-circle-exclamation fs-5x",
                TileName = tile + " - Check Logs",
                Value = "Error",
                ValueHtml = "",
                TextClass = "text-danger",
                Url = Url.Action("Logs", "Report", new { severity = "Error" })
            };

            // The workspace stats are loaded before the switch for every key, including keys that
            // never read them, such as SchedulerDisabled or OutStandingTasks. A failure fetching
            // stats therefore turns every tile into the error tile. On a cache hit this costs
            // nothing.
            try
            {
                var workspaces = await GetWorkspaceStats();
                // onePercent is the share of the total that one workspace represents, so a count
                // times onePercent gives a percentage. With 200 workspaces it is 0.5, and 10
                // unhealthy ones give 5. A zero total sets it to 0, which avoids dividing by zero
                // and shows every percentage as 0.
                double onePercent;

                if (workspaces.Total == 0)
                    onePercent = 0;
                else
                    onePercent = (double)100 / workspaces.Total;

                // Stays 0 except in the WorkspacesLowVolume case, which replaces it with the
                // configured threshold.
                var lowVolumeThreshold = 0;

                switch (tile)
                {
                    // This tile shows fixed text only and uses no stats. It has no Url, so it
                    // links nowhere.
                    case "SchedulerDisabled":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-siren-on",
                            TileName = "Tasks not running!",
                            Value = "Scheduler Disabled",
                            TextClass = "text-danger"
                        };
                        break;
                    // Percentage tiles carry the count as Value, the computed Percent and the
                    // overall Total. Each links to a report filtered to the matching workspace
                    // state.
                    case "UnHealthy":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.Unhealthy,
                            IconClass = "fa-solid fa-circle-exclamation",
                            Total = workspaces.Total,
                            TileName = "Unhealthy WorkSpaces",
                            Value = workspaces.Unhealthy.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Workspaces", "Report", new { queryType = "UNHEALTHY", display = "Unhealthy" })
                        };
                        break;
                    case "Healthy":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            IconClass = "fa-solid fa-circle-check",
                            Percent = onePercent * workspaces.Healthy,
                            Total = workspaces.Total,
                            TileName = "Healthy WorkSpaces",
                            Value = workspaces.Healthy.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Index", "Workspaces")
                        };
                        break;
                    case "StandbyWorkSpaces":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.StandBy,
                            IconClass = "fa-solid fa-circle-plus",
                            Total = workspaces.Total,
                            TileName = "Standby WorkSpaces",
                            Value = workspaces.StandBy.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Workspaces", "Report", new { reportId = 2, display = "StandyBy" })
                        };
                        break;
                    case "Stopped":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.Stopped,
                            IconClass = "fa-solid fa-circle-stop",
                            Total = workspaces.Total,
                            TileName = "Stopped WorkSpaces",
                            Value = workspaces.Stopped.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Workspaces", "Report", new { queryType = "STOPPED", display = "Stopped" })
                        };
                        break;
                    // The unused report link always passes 28 as the minimum usage days. It does
                    // not read a setting.
                    case "Unused":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.Unused,
                            IconClass = "fa-solid fa-circle-xmark",
                            Total = workspaces.Total,
                            TileName = "Unused WorkSpaces",
                            Value = workspaces.Unused.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("UnusedWorkspaces", "Report", new { configuredMinUsageDays = 28 })
                        };
                        break;
                    case "Connected":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.Connected,
                            IconClass = "fa-solid fa-users",
                            Total = workspaces.Total,
                            TileName = "Connected Users",
                            Value = workspaces.Connected.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Index", "Workspaces", new { status = "connected" })
                        };
                        break;
                    case "AlwaysOn":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.AlwaysOn,
                            IconClass = "fa-solid fa-circle-play",
                            Total = workspaces.Total,
                            TileName = "Always On",
                            Value = workspaces.AlwaysOn.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Workspaces", "Report", new { queryType = "ALWAYS_ON", display = "Always On" })
                        };
                        break;

                    case "AutoStop":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Percentage,
                            Percent = onePercent * workspaces.AutoStop,
                            IconClass = "fa-solid fa-circle-pause",
                            Total = workspaces.Total,
                            TileName = "AutoStop",
                            Value = workspaces.AutoStop.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Workspaces", "Report", new { queryType = "AUTO_STOP", display = "Auto Stop" })
                        };
                        break;

                    // Listed tiles show a single value with no percentage. Here the value is the
                    // disabled-directory-user count taken from the cached stats.
                    case "DisabledUser":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-user-slash",
                            TileName = "Disabled Users",
                            Value = workspaces.AdDisabled.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("AdDisabled", "Report")
                        };
                        break;

                    // The text turns red as soon as at least one orphaned workspace exists. With
                    // zero it stays in the info style.
                    case "Orphaned":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-display-slash",
                            TileName = "Orphaned",
                            Value = workspaces.Orphaned.ToString(),
                            TextClass = workspaces.Orphaned > 0 ? "text-danger" : "text-info",
                            Url = Url.Action("Orphaned", "Report")
                        };
                        break;

                    // Unlike most tiles, the value comes from the Amazon core service on every
                    // request and not from the cached stats, so it is not held for five minutes.
                    case "RateExceptions":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-server",
                            TileName = "API Rate Exceptions",
                            Description = "Last 24 Hours",
                            Value = _amazonCoreService.RateExceptionsCount().ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("RateThrottling", "Report")
                        };
                        break;

                    // The disconnect count comes from the cached snapshot. The figure shown can
                    // therefore be up to five minutes older than the window its description names.
                    // This tile has no link.
                    case "Disconnects":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-signal-slash",
                            TileName = "Disconnects",
                            Description = "Last 5 minutes",
                            Value = workspaces.Disconnects.ToString(),
                            TextClass = "text-info",
                        };
                        break;

                    // Graph tiles leave Value null and supply prebuilt HTML. Each row is marked
                    // danger when its anomaly count is non-zero and info when it is zero. For
                    // example, 0 in the last hour but 3 in the last 24 hours gives one info row
                    // and two danger rows.
                    case "Anomalies":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Graph,
                            IconClass = "fa-duotone fa-solid fa-radar",
                            TileName = "Anomalies Detected",
                            Value = null,
                            ValueHtml = $@"
                                <div class=""dashboard-status-list"">

                                    <div class=""dashboard-status-row {(workspaces.AnomalyLastHour != 0 ? "dashboard-status-danger" : "dashboard-status-info")}"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Last Hour
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {workspaces.AnomalyLastHour}
                                        </span>
                                    </div>

                                    <div class=""dashboard-status-row {(workspaces.AnomalyLast24Hours != 0 ? "dashboard-status-danger" : "dashboard-status-info")}"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Last 24 Hours
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {workspaces.AnomalyLast24Hours}
                                        </span>
                                    </div>

                                    <div class=""dashboard-status-row {(workspaces.AnomalyLast7Days != 0 ? "dashboard-status-danger" : "dashboard-status-info")}"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Last 7 Days
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {workspaces.AnomalyLast7Days}
                                        </span>
                                    </div>
                                </div>",
                            TextClass = "text-info",
                            Url = Url.Action("Index", "AnomalyDetection")
                        };
                        break;

                    // The directory IP availability is fetched on each call and shown as available
                    // IPs over the number of directories, for example "120 / 3".
                    case "AvailableIPs":
                        var directoryIpAvailability = _amazonServiceFactory.AmazonWorkspaceDetailsService.GetDirectoryIpAvailability();
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-chart-network",
                            TileName = "Available IPs",
                            Value = $"{directoryIpAvailability.AvailableIpCount} / {directoryIpAvailability.DirectoryCount}",
                            TextClass = "text-info",
                            Url = Url.Action("Directories", "Resource")
                        };
                        break;

                    // The incomplete task count is read directly from the task service on each
                    // request, not from the cached stats.
                    case "OutStandingTasks":
                        var taskQueue =  _taskService.GetIncompleteTasksCount();
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-list-check",
                            TileName = "Outstanding Tasks",
                            Value = taskQueue.ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Index", "TaskQueue")
                        };
                        break;
                    // The scheduled termination count comes from the monitoring service. Both the
                    // icon and the text always use the danger colour, whatever the count.
                    case "AutoDelete":
                        var dueForTermination = _amazonServiceFactory.AmazonWorkspaceMonitoringService.ScheduledTerminationCount();
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-trash-can-clock text-danger",
                            TileName = "Scheduled for Deletion",
                            Value = dueForTermination.ToString(),
                            TextClass = "text-danger",
                            Url = Url.Action("TaskQueue", "Admin")
                        };
                        break;
                    case "Recommendations":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-wand-magic-sparkles text-info",
                            TileName = "Recommendations",
                            Value = _amazonServiceFactory.AmazonWorkspaceMonitoringService.WorkspaceAlertRecommendationCount().ToString(),
                            TextClass = "text-info",
                            Url = Url.Action("Recommendations", "Report")
                        };
                        break;
                    // The low-volume threshold is a percentage from custom settings, with 15 used
                    // when it is unset. The same threshold is passed to the query and used for
                    // both counts below.
                    case "WorkspacesLowVolume":
                        var settings = await _configurationService.GetCustomSettings();
                        lowVolumeThreshold = settings.VolumeAvailabilityThreshold ?? 15;
                        var workspacesLowDiskVolume = await _workspacesService.GetWorkspacesLowDiskVolume(lowVolumeThreshold);

                        // User and root volumes are counted separately, so a workspace low on both
                        // adds 2 to Value. For example, 4 user hits and 3 root hits show 7, with
                        // the description "User: 4, Root: 3". The red text follows the size of the
                        // returned list, not this sum.
                        var userCount = workspacesLowDiskVolume.Count(x => x.UserPercentageAvailable < lowVolumeThreshold);
                        var rootCount = workspacesLowDiskVolume.Count(x => x.RootPercentageAvailable < lowVolumeThreshold);
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-solid fa-floppy-disks",
                            TileName = "Disk Space Alert",
                            Value = (userCount + rootCount).ToString(),
                            Description = $"User: {userCount}, Root: {rootCount}",
                            TextClass = workspacesLowDiskVolume.Count != 0 ? "text-danger" : "text-info",
                            Url = Url.Action("WorkspacesLowDiskSpace", "Report")
                        };
                        break;
                    // Only directories whose id does not start with "wsd-" are checked. Each one
                    // awaits its own cost optimiser check in turn, so the time grows with the
                    // directory count. The counter goes up for each directory whose check returns
                    // true.
                    case "CostOptimizer":
                        var directories = await _resourcesService.GetDirectories(false);
                        var settingDirectories = directories.Where(x => !x.DirectoryId.StartsWith("wsd-")).ToList();

                        var issues = 0;
                        foreach (var directory in settingDirectories)
                        {
                            var isEnabled = await _costOptimiserService.CheckCostOptimiserForDirectory(directory.DirectoryId);
                            if (isEnabled)
                            {
                                issues++;
                            }
                        }
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-solid fa-file-chart-pie",
                            TileName = "Cost Optimizer Issues",
                            Description = "Issues",
                            Value = $"{settingDirectories.Count - issues}",
                            TextClass = issues != settingDirectories.Count ? "text-danger" : "text-info",
                            Url = Url.Action("CostOptimizerIssues", "Report")
                        };
                        break;
                    // countIssues is fixed at 0, so the text is red whenever the no-email count is
                    // non-zero. It stays in info style only when the count is 0.
                    case "NoEmail":
                        var data = await _resourcesService.GetWorkspacesNoEmailNumber();

                        var countTotal = data;
                        var countIssues = 0;

                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            IconClass = "fa-duotone fa-solid fa-envelopes-bulk",
                            TileName = "No User Email",
                            Value = $"{countTotal}",
                            TextClass = countIssues != countTotal ? "text-danger" : "text-info",
                            Url = Url.Action("WorkspacesNoEmail", "Report")
                        };
                        break;

                    // Free SQL space is read from the cached stats. This tile sets no icon and no
                    // link.
                    case "SQLDbFreeSpace":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Listed,
                            TileName = "Free SQL Space",
                            Value = workspaces.FreeMbSql.ToString(),
                            TextClass = "text-info"
                        };
                        break;

                    // Quota rows have fixed colours by row (success, warning, danger), whatever
                    // their counts. Only the numbers change.
                    case "QuotaLimits":
                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Graph,
                            IconClass = "fa-duotone fa-solid fa-radar",
                            TileName = "Quota Limits",
                            ValueHtml = $@"
                                <div class=""dashboard-status-list"">

                                    <div class=""dashboard-status-row dashboard-status-success"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Healthy
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {workspaces.QuotasHealthy}
                                        </span>
                                    </div>

                                    <div class=""dashboard-status-row dashboard-status-warning"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Warning
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {workspaces.QuotasWarning}
                                        </span>
                                    </div>

                                    <div class=""dashboard-status-row dashboard-status-danger"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Low
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {workspaces.QuotasLow}
                                        </span>
                                    </div>
                                </div>",
                            TextClass = "text-info",
                            Url = Url.Action("WorkspaceQuotas", "Report")
                        };
                        break;

                    // The job counts are read from Hangfire's current global storage on every
                    // request. If no storage has been configured, this throws and the catch below
                    // yields the error tile. The row colours come from HangfireHelper, based on
                    // the enqueued total and the failed count.
                    case "HangfireHealth":
                        var monitoring = JobStorage.Current.GetMonitoringApi();

                        var total = Services.Helpers.HangfireHelper.GetTotalEnqueuedJobs(monitoring);
                        var failedCount = Services.Helpers.HangfireHelper.GetFailedJobsInLast30Minutes(monitoring, null);

                        AdminTile = new AdminTile()
                        {
                            TileType = AdminTileType.Graph,
                            IconClass = "fa-duotone fa-solid fa-triangle-exclamation",
                            TileName = "Hangfire Health",
                            Value = null,
                            ValueHtml = $@"
                                <div class=""dashboard-status-list"">

                                    <div class=""dashboard-status-row {Services.Helpers.HangfireHelper.GetEnqueuedBadgeClass(total)}"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Enqueued (Current)
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {total}
                                        </span>
                                    </div>

                                    <div class=""dashboard-status-row {Services.Helpers.HangfireHelper.GetFailedBadgeClass(failedCount)}"">
                                        <div class=""dashboard-status-label"">
                                            <span class=""dashboard-status-dot""></span>
                                            Failed (Last 30 mins)
                                        </div>
                                        <span class=""dashboard-status-count"">
                                            {failedCount}
                                        </span>
                                    </div>
                                </div>",
                            Url = Url.Action("HangfireJobs", "Report")
                        };
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the tile-fetch context and the exception. The request
                // does not fail, so the dashboard still renders the default error tile in this
                // slot.
                _loggingService.CreateErrorLog("Error fetching tile: " + ex.Message, nameof(AdminController), nameof(FetchTile), LoggingSeverity.Error, ex);
            }

            // The partial view gets either the tile built by the matching case or the default
            // error tile from the top of the method.
            return PartialView(AdminTile);
        }

        /// <summary>
        /// Accepts the filter and paging request by POST and returns the logging service's
        /// paginated audit entries unchanged, serialized as JSON with a 200 status.
        /// </summary>
        [HttpPost]
        public IActionResult FetchJsonAuditLogData(WorkspaceDataRequest request)
        {
            WsmPaginatedResponse<Models.Dto.AuditLogDto> result = _loggingService.GetFilteredOrderedAuditList(request);

            return Ok(result);
        }
    }
}
