/*
 * Serves the signed-in user's dashboard and self-service actions for Amazon WorkSpaces and EC2
 * desktops. Index first decides whether to redirect because self-service is disabled or setup is
 * incomplete. It then collects the user's WorkSpace records by e-mail, login or NetBIOS-qualified
 * account and fills in live details from AWS. When EC2 desktops are enabled, it adds each instance
 * with recent CPU and memory figures condensed by AggregateStatData. The POST actions confirm
 * through GetOwnWorkspace or IsOwnInstance that the desktop belongs to the caller, then act, log
 * and redirect back to Index.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Models;
using Models.Amazon;
using Models.Dto;
using WSM.ViewModels.Ec2;
using IndexViewModel = WSM.ViewModels.Home.IndexViewModel;
using Services;
using Services.AmazonWsm;

namespace WSM.Controllers;

/// <summary>
/// Every action needs a signed-in user unless it carries AllowAnonymous, as ChangeLanguage and
/// SsoError do; the configuration check filter is resolved from dependency injection and runs
/// around each action.
/// </summary>
[Authorize]
[ServiceFilter(typeof(WSM.Filters.ConfigurationCheckFilter))]
public class HomeController : WsmController
{
    #region Properties

    /// <summary>
    /// The configuration, WorkSpaces and logging services come from the service bundle in the
    /// constructor; the remaining fields are injected one by one.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private readonly IWorkspacesService _workspacesService;
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly ILoggingService _loggingService;
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    private readonly IActiveDirectoryService _activeDirectoryService;
    private readonly SignInManager<WsmUser> _signInManager;

    private readonly UserManager<WsmUser> _userManager;
    #endregion Properties

    #region Constructors

    /// <summary>
    /// The bundle is also handed to the WsmController base, so the base and this class share the
    /// same service instances.
    /// </summary>
    public HomeController(
        SignInManager<WsmUser> signInManager,
        UserManager<WsmUser> userManager,
        IServiceBundle serviceBundle ,
        IAmazonServiceFactory amazonServiceFactory,
        IAmazonCoreService amazonCoreService,
        IActiveDirectoryService activeDirectoryService):base(serviceBundle)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _configurationService = serviceBundle.ConfigurationService;
        _workspacesService = serviceBundle.WorkspacesService;
        _loggingService = serviceBundle.LoggingService;
        _amazonServiceFactory = amazonServiceFactory;
        _amazonCoreService = amazonCoreService;
        _activeDirectoryService = activeDirectoryService;
    }

    #endregion Constructors

    #region Actions

    public async Task<IActionResult> Index()
    {
        var config = await _configurationService.GetConfiguration();
        var customConfig = await _configurationService.GetCustomSettings();
        var isAdmin = IsAdmin;
        // These three tasks are started here and awaited later, so their work can overlap with
        // IsMRR; awaiting the same task more than once just returns its stored result.
        var isSelfServiceDisabled = IsSelfServiceDisabled();
        var isSetup = IsSetup();
        var isApps = IsApps();
        var isMRR = await IsMRR();
        // Order matters: a non-admin with self-service disabled goes to the notice page, an admin
        // goes to the admin area, and only when self-service is enabled does the setup check below
        // run.
        if (!isAdmin && await isSelfServiceDisabled)
        {
            return RedirectToAction("SelfServiceDisabled", "Home");
        }
        if (isAdmin && await isSelfServiceDisabled)
        {
            return RedirectToAction("Index", "Admin");
        }

        if (!await isSetup)
        {
            return RedirectToAction("Setup", "Admin");
        }

        // Stays empty for users who sign in with a plain login name; it is passed to the view as
        // is.
        var samAccountName =string.Empty;
        List<DirectoryWorkspace> dashboardWorkspaces = new();
        List<ViewInstanceDetails> dashboardEc2Workspaces = new();
        if (!string.IsNullOrWhiteSpace(User.Identity?.Name))
        {
            // A name containing "@" is treated as an e-mail address, and the sAMAccountName comes
            // from the claim of that name.
            if (User.Identity.Name.Contains("@"))
            {
                samAccountName = User.Claims.FirstOrDefault(c => c.Type == "samAccountName")?.Value ?? string.Empty;
                _amazonCoreService.WriteToFile($"HC82 samAccountFromClaims: {samAccountName} {System.DateTime.Now}");
                dashboardWorkspaces = await _workspacesService.GetWorkspacesByEmail(User.Identity.Name);
                _amazonCoreService.WriteToFile($"HC84 UserfromIdentity: {User.Identity.Name} {System.DateTime.Now}");
                if (!dashboardWorkspaces.Any())
                {
                    var netBiosName = config.NetBiosName;
                    dashboardWorkspaces = _workspacesService.GetWorkspacesByUsername(netBiosName + @"\" + samAccountName);
                }
            }
            else
            {
                // Login-name users get the records stored under their login, plus any records
                // found under the e-mail the directory maps that login to.
                dashboardWorkspaces = await _workspacesService.GetWorkspacesByLogin(User.Identity.Name);
                var email = _activeDirectoryService.GetEmailFromAdUsername(User.Identity.Name);
                if (!string.IsNullOrWhiteSpace(email))
                {
                    var emailWorkspaces = await _workspacesService.GetWorkspacesByEmail(email);
                    foreach (var ws in emailWorkspaces)
                    {
                        // Merging by WorkSpId keeps a WorkSpace that matches both the login and
                        // the e-mail from appearing twice.
                        if (!dashboardWorkspaces.Any(d=>d.WorkSpId==ws.WorkSpId))
                        {
                            dashboardWorkspaces.Add(ws);
                        }
                    }
                }
            }


        }


        // EC2 desktops are listed only when the custom settings enable them; otherwise the view
        // gets an empty list.
        if (customConfig.WorkspaceEc2)
        {
            var myEc2WorkSpaces = new List<Ec2Instance>();
            _amazonCoreService.WriteToFile($"HC102 Fetching EC2 from UserfromIdentity: {User.Identity.Name} {System.DateTime.Now}");
            myEc2WorkSpaces = await _amazonServiceFactory.AmazonEc2Service.GetEc2ForUser(User.Identity.Name, false);
            foreach (var i in myEc2WorkSpaces)
            {
                // Statistics are looked up by computer name first, then by instance id with the
                // same window argument; a null result becomes an empty list so the aggregation and
                // LastOrDefault below still have a list to work on.
                var stat = await _amazonServiceFactory.AmazonEc2Service.InstanceStatsComputerName(i.ComputerName, -7);
                if (stat == null || !stat.Any())
                {
                    var stats = await _amazonServiceFactory.AmazonEc2Service.InstanceStats(i.InstanceId, -7);
                    stat = stats ?? new List<Stat>();
                    
                }

                var dashItem = new ViewInstanceDetails
                {
                    Instance = i,
                    AggStats = AggregateStatData(stat)
                };
                // The weekday stop time is shown only for instances linked to a schedule.
                if (i.Ec2ScheduleId != null)
                {
                    dashItem.ShutDownTime = i.Ec2Schedule.WeekdayStop;

                }

                // The last element of the statistics list supplies the headline CPU, memory and
                // free-disk figures; with no statistics these stay unset.
                var statline = stat.LastOrDefault();
                if (statline != null)
                {
                    dashItem.AP = statline.ProcessorInUse;
                    dashItem.AM = statline.MemoryInUse;
                    // Percentage free: RootTotal 200 and RootAvailable 50 give (100 / 200) * 50 =
                    // 25.00.
                    dashItem.FreeC = Math.Round((100 / (decimal)statline.RootTotal) * (decimal)statline.RootAvailable, 2);
                    // When UserTotal is 0, FreeD is left unset instead of being computed.
                    if (statline.UserTotal != 0)
                    {
                        dashItem.FreeD = Math.Round((100 / (decimal)statline.UserTotal) * (decimal)statline.UserAvailable, 2);
                    }
                }

                dashboardEc2Workspaces.Add(dashItem);
            }

        }

        // HasWorkspace starts false and is set to true only when at least one WorkSpace returns
        // live details.
        var model = new IndexViewModel()
        {
            IsValidAdmin = isAdmin,
            MRR=isMRR,
            HasWorkspace = false,
            SamAccountName = samAccountName,
            CloudPaging = config?.CloudPaging ?? false,
            AutoReboot = config?.Reboot ?? false,
            DisableSelfService = await isSelfServiceDisabled,
            FlexAppEnable = await isApps,
            IsAppStream = config?.AppStream ?? false,
            IsWorkSpaces = config?.WorkSpaces ?? false,
            UserMigrate = config?.UserMigrate ?? false,
            UserRebuild = config?.UserRebuild ?? false,
            UserRestore = config?.UserRestore ?? false,
            MyWorkSpaces = new(),
            MyEc2WorkSpaces = dashboardEc2Workspaces
        };

        foreach (var ws in dashboardWorkspaces)
        {
            // Live details come from AWS per account, region and id; a null result drops that
            // WorkSpace from the dashboard, otherwise fields kept in the stored record are copied
            // onto the returned object.
            var dto = await _amazonServiceFactory.AmazonWorkspaceDetailsService.GetWorkspaceDetails(ws.Account,ws.Region,ws.WorkSpId);
            if (dto != null)
            {
                dto.Account = ws.Account;
                dto.AP = ws.AP;
                dto.AM = ws.AM;
                dto.AutoChangePending = ws.AutoChangePending;
                dto.ChangeTypeTo = ws.ChangeTypeTo;
                dto.Region = ws.Region;
                dto.SecondaryWorkSpace = ws.SecondaryWorkSpace;
                dto.Username = ws.Username;
                dto.RebootHour = ws.Reboothour;
                model.HasWorkspace = true;
                model.MyWorkSpaces.Add(dto);
            }
        }
        return View(model);
    }

    /// <summary>
    /// Condenses raw samples for charting: for each calendar day it keeps up to 20 lowest and 20
    /// highest CPU samples and the same for memory, then merges everything into one list ordered by
    /// time. An empty input gives an empty list.
    /// </summary>
    private List<AggregatedUtilisationData> AggregateStatData(List<Stat> dataPoints)
    {
        var aggStats = new List<AggregatedUtilisationData>();

        // Groups on the date part of Updatetime, so samples from the same day fall into one group
        // regardless of time.
        var dateGroups = dataPoints.GroupBy(d => d.Updatetime.Date);

        var takeAmount = 20;
        foreach (var dataPoint in dateGroups)
        {
            // resAmount is the smaller of the day's sample count and 20: a day with 5 samples
            // yields 5 min and 5 max entries per metric (20 entries), and a day with 30 yields 20
            // each (80 entries).
            var resAmount = takeAmount;
            if (dataPoint.Count() < takeAmount)
            {
                resAmount = dataPoint.Count();
            }


            // With 20 or fewer samples, the min and max lists hold the same samples in opposite
            // order, so each sample appears once as Min and once as Max.
            var cpuDataMin = dataPoint.OrderBy(g => g.ProcessorInUse).ToList();
            var cpuDataMax = dataPoint.OrderByDescending(g => g.ProcessorInUse).ToList();

            for (var i = 0; i < resAmount; i++)
            {
                aggStats.Add(new AggregatedUtilisationData
                {
                    Date = dataPoint.Key,
                    Timestamp = cpuDataMin[i].Updatetime,
                    Utilization = cpuDataMin[i].ProcessorInUse,
                    Type = "CPU",
                    Extremum = "Min"
                });
                aggStats.Add(new AggregatedUtilisationData
                {
                    Date = dataPoint.Key,
                    Timestamp = cpuDataMax[i].Updatetime,
                    Utilization = cpuDataMax[i].ProcessorInUse,
                    Type = "CPU",
                    Extremum = "Max"
                });
            }

            var memoryDataMin = dataPoint.OrderBy(g => g.MemoryInUse).ToList();
            var memoryDataMax = dataPoint.OrderByDescending(g => g.MemoryInUse).ToList();

            for (var i = 0; i < resAmount; i++)
            {
                aggStats.Add(new AggregatedUtilisationData
                {
                    Date = dataPoint.Key,
                    Timestamp = memoryDataMin[i].Updatetime,
                    Utilization = memoryDataMin[i].MemoryInUse,
                    Type = "Memory",
                    Extremum = "Min"
                });
                aggStats.Add(new AggregatedUtilisationData
                {
                    Date = dataPoint.Key,
                    Timestamp = memoryDataMax[i].Updatetime,
                    Utilization = memoryDataMax[i].MemoryInUse,
                    Type = "Memory",
                    Extremum = "Max"
                });
            }
        }

        // Sorting by Timestamp interleaves Min, Max, CPU and Memory entries from all days into one
        // time series.
        return aggStats.OrderBy(a => a.Timestamp).ToList();
    }

    /// <summary>
    /// The WorkSpace with this id when Index would show it to the signed-in user (by e-mail, else
    /// by login), else null.
    /// </summary>
    private async Task<DirectoryWorkspace> GetOwnWorkspace(string id)
    {
        // A missing identity name becomes an empty string. For e-mail names the login is the
        // configured NetBIOS name, a backslash and the sAMAccountName claim. For login names the
        // directory supplies the e-mail.
        var name = User.Identity?.Name ?? string.Empty;
        var email = name.Contains("@") ? name : _activeDirectoryService.GetEmailFromAdUsername(name);
        var login = name.Contains("@")
            ? (await _configurationService.GetConfiguration())?.NetBiosName + @"\" + User.Claims.FirstOrDefault(c => c.Type == "samAccountName")?.Value
            : name;
        return (await _workspacesService.GetWorkspacesByEmail(email)).FirstOrDefault(x => x.WorkSpId == id)
               ?? _workspacesService.GetWorkspaceByWorkSpIdAndUsername(id, login);
    }

    /// <summary>Whether the instance is one of the EC2 desktops Index shows the signed-in user.</summary>
    private async Task<bool> IsOwnInstance(string instanceId) =>
        (await _amazonServiceFactory.AmazonEc2Service.GetEc2ForUser(User.Identity?.Name, false)).Any(i => i.InstanceId == instanceId);

    [HttpPost]
    public async Task<IActionResult> ChangeRebootHour(string workSpaceId,int rebootHour)
    {
        try
        {
            // When the id is not one of the caller's WorkSpaces, GetOwnWorkspace returns null, the
            // property access throws, and the catch answers false; no update is made.
            var workspace = await GetOwnWorkspace(workSpaceId);
            workspace.Reboothour = rebootHour;
            await _workspacesService.UpdateWorkspace(workspace);

            return Json(new AjaxResult<bool>(true));
        }
        catch (Exception)
        {
            return Json(new AjaxResult<bool>(false));
        }
    }

    public IActionResult SelfServiceDisabled(){
        return View();
    }
    public IActionResult Privacy()
    {
        return View();
    }

    /// <summary>
    /// Open to anonymous users so the language can be changed before signing in; the culture cookie
    /// lasts one year.
    /// </summary>
    [AllowAnonymous]
    public IActionResult ChangeLanguage(string culture)
    {
        Response.Cookies.Append(
            CookieRequestCultureProvider.DefaultCookieName,
            CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture)),
            new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddYears(1)
            });

        // Sends the browser back to the page named in the Referer header.
        return Redirect(Request.Headers["Referer"].ToString());
    }

    /// <summary>
    /// Response caching is turned off so an error page is never served again from a cache; the
    /// error text becomes the view model.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error(string error)
    {
        return View("Error",error);
    }
    /// <summary>
    /// Open to anonymous users, since a failed single sign-on leaves the user unauthenticated; the
    /// message reaches the view through ViewBag.
    /// </summary>
    [AllowAnonymous]
    public IActionResult SsoError(string message)
    {
        ViewBag.Message = message;
        return View();
    }
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> StopWorkspace(string id)
    {
        try
        {
            // An id that is not the caller's gives null here, the following access throws, and the
            // catch logs it and redirects to Error without touching AWS.
            var workspace = await GetOwnWorkspace(id);
            await _amazonServiceFactory.AmazonWorkspaceLifecycleService.StopWorkspace(workspace.DirectoryWorkspaceId);
            _loggingService.CreateLog("User Stop WorkSpace",
                                        "User Stop WorkSpace (" + id + ")",
                                        id,
                                        User.Identity.Name,
                                        User.Identity.Name,
                                        LoggingSeverity.Info,
                                        "HomeController",
                                        "StopWorkspace",
                                        LogSource.Aws);
            return RedirectToAction("Index");
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "HomeController", "StopWorkspace", LoggingSeverity.Error, ex, LogSource.Aws);
            return RedirectToAction("Error");
        }
        
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult RebootWorkspace(string id)
    {
        try
        {
            // Runs synchronously, blocking the request until the lookup and the reboot finish;
            // GetResult rethrows the original exception, so the catch logs its real message.
            var workspace = GetOwnWorkspace(id).GetAwaiter().GetResult();
            var rebootTask = _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebootWorkspace(workspace.DirectoryWorkspaceId);
            rebootTask.GetAwaiter().GetResult();
            _loggingService.CreateLog("User Reboot WorkSpace",
                                        "User Reboot WorkSpace (" + id + ")",
                                        id,
                                        User.Identity.Name,
                                        User.Identity.Name,
                                        LoggingSeverity.Info,
                                        "HomeController",
                                        "RebootWorkspace",
                                        LogSource.Aws);
            return RedirectToAction("Index");
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "HomeController", "RebootWorkspace", LoggingSeverity.Error, ex, LogSource.Aws);
            return RedirectToAction("Error");
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult RestoreWorkspace(string id)
    {
        try
        {
            // Same ownership check and blocking pattern as the reboot action; an id not owned by
            // the caller throws and ends in the Error redirect.
            var ws = GetOwnWorkspace(id).GetAwaiter().GetResult();
            var restoreTask = _amazonServiceFactory.AmazonWorkspaceLifecycleService.RestoreWorkspace(ws.DirectoryWorkspaceId);
            restoreTask.GetAwaiter().GetResult();
            _loggingService.CreateLog("User Restore WorkSpace",
                                        "User Restore WorkSpace (" + id + ")",
                                        id,
                                        User.Identity.Name,
                                        User.Identity.Name,
                                        LoggingSeverity.Info,
                                        "HomeController",
                                        "RestoreWorkspace",
                                        LogSource.Aws);
            return RedirectToAction("Index");
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "HomeController", "RestoreWorkspace", LoggingSeverity.Error, ex, LogSource.Aws);
            return RedirectToAction("Error");
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult RebuildWorkspace(string id)
    {
        try
        {
            // Same ownership check and blocking pattern; only the caller's own WorkSpace can be
            // rebuilt.
            var ws = GetOwnWorkspace(id).GetAwaiter().GetResult();
            var rebuildTask = _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebuildWorkspace(ws.DirectoryWorkspaceId);
            rebuildTask.GetAwaiter().GetResult();
            _loggingService.CreateLog("User ReBuild WorkSpace",
                                        "User ReBuild WorkSpace (" + id + ")",
                                        id,
                                        User.Identity.Name,
                                        User.Identity.Name,
                                        LoggingSeverity.Info,
                                        "HomeController",
                                        "RebuildWorkspace",
                                        LogSource.Aws);
            return RedirectToAction("Index");
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "HomeController", "RebuildWorkspace", LoggingSeverity.Error, ex, LogSource.Aws);
            return RedirectToAction("Error");
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> StartInstance(string instanceId)
    {
        // Returns a Forbid result before anything is sent to AWS when the instance is not among
        // the caller's EC2 desktops; the acting user name falls back to "System".
        if (!await IsOwnInstance(instanceId)) return Forbid();
        await _amazonServiceFactory.AmazonEc2Service.StartEc2Instance(instanceId, User?.Identity?.Name ?? "System");
        return RedirectToAction("Index", "Home");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> StopInstance(string instanceId)
    {
        // Same ownership check as StartInstance; the two flag arguments are passed through to the
        // EC2 service unchanged.
        if (!await IsOwnInstance(instanceId)) return Forbid();
        await _amazonServiceFactory.AmazonEc2Service.StopEc2Instance(instanceId, User?.Identity?.Name ?? "System", false, true);
        return RedirectToAction("Index", "Home");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RebootInstance(string instanceId)
    {
        // Same ownership check as StartInstance before the reboot request.
        if (!await IsOwnInstance(instanceId)) return Forbid();
        await _amazonServiceFactory.AmazonEc2Service.RebootEc2Instance(instanceId, User?.Identity?.Name ?? "System");
        return RedirectToAction("Index", "Home");
    }

    public async Task<JsonResult> GetSessionTimeRemaining()
    {
        // Reads the Identity application cookie directly so the expiry of that session is
        // available to this action.
        var authResult = await HttpContext.AuthenticateAsync(IdentityConstants.ApplicationScheme);
        // Unauthenticated callers and sessions without an expiry both get 0.
        if (!authResult.Succeeded || authResult.Principal?.Identity?.IsAuthenticated != true)
        {
            return Json(new AjaxResult<int>(0));
        }

        var expiresUtc = authResult.Properties?.ExpiresUtc;
        if (expiresUtc == null)
        {
            return Json(new AjaxResult<int>(0));
        }

        // Rounds up to whole minutes: 90 seconds left gives 1.5, rounded to 2; a session that
        // expired 30 seconds ago gives -0.5, rounded to 0, and Math.Max keeps any negative result
        // at 0.
        var minutes = (int)Math.Ceiling((expiresUtc.Value - DateTimeOffset.UtcNow).TotalMinutes);
        return Json(new AjaxResult<int>(Math.Max(0, minutes)));
    }

    public async Task<IActionResult> TestError()
    {
        // Always throws; nothing in this action catches the exception.
        throw new Exception("Test global handler");
    }

    /// <summary>
    /// Lets a page ping the server while signed in; a request that passes authorization gets an
    /// empty 204 response.
    /// </summary>
    [Authorize]
    [HttpPost]
    public IActionResult Heartbeat()
    {
        return NoContent(); // Returns 204
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateWeekdayStopTime(string instanceId, TimeSpan weekdayStop)
    {
        // Only the caller's own instance may have its weekday stop time changed; the signed-in
        // user's name is passed along with the new time.
        if (!await IsOwnInstance(instanceId)) return Forbid();
        await _amazonServiceFactory.AmazonEc2Service.EditEc2StopTime(instanceId, weekdayStop, User.Identity.Name);
       return RedirectToAction("Index", "Home");
    }
    #endregion Actions
}
