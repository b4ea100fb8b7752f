/*
 * Serves the MVC and JSON endpoints through which portal users view and change Amazon WorkSpaces
 * that the portal also keeps as local records. Most edit flows come in pairs. A GET action loads
 * the local record by its database key and returns a partial form. The matching POST reloads the
 * record and sends the change to AWS through the service factory, using the workspace's account
 * and region; on success it writes a history entry through ReportService, an audit entry through
 * the logging service and, where needed, the updated local record. Rebuilds, bulk actions and the
 * image-copy email are queued as Hangfire jobs, so their success replies mean only that the work
 * was queued. Other actions serve CSV exports, launcher files whose host names pass through
 * SanitizeHostName, CloudWatch details and ScottPlot metric charts, and HTTP lookups for IP
 * location and the latest client version.
 */
using Amazon.Runtime;
using System.Linq.Expressions;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ScottPlot;
using ScottPlot.TickGenerators;
using Services;
using Services.AmazonWsm;
using Services.Helpers;
using Services.Interfaces;
using Services.Validators;
using WSM.Filters;
using Microsoft.EntityFrameworkCore;
using Models;
using WSM.Helpers;
using Models.Dto;
using Models.Helpers;
using Models.WorkspaceAdvisor;
using Models.WorkspaceAdvisor.Llm;
using Models.Filtering;
using Models.Enums;
using WSM.ViewModels.Workspaces;
using Utilities;
using System.Security.Claims;
using System.Net;
using Version = System.Version;

namespace WSM.Controllers;

/// <summary>
/// The class-level policy applies to every action. A method-level Authorize attribute adds a second
/// policy that must also pass, and AllowAnonymous on ExtendProvision lifts both. ServiceFilter
/// resolves ConfigurationCheckFilter from dependency injection for each request, so that filter has
/// to be registered in the container.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Workspaces")]
[ServiceFilter(typeof(ConfigurationCheckFilter))]
public class WorkspacesController : WsmController
{
    /// <summary>
    /// Gives access to the per-area AWS services (lifecycle, tagging, CloudWatch, image,
    /// validation, support and the client factory). Most actions call these with the account and
    /// region taken from the local workspace record.
    /// </summary>
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    /// <summary>
    /// Used only by ProcessSelected, to find the master account whose compute types fill the bulk
    /// form.
    /// </summary>
    private readonly IAccountConfigurationService _accountConfigurationService;
    private readonly IConfigurationService _configurationService;
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly ITaskService _taskService;
    private readonly IWorkspacesService _workspaceService;
    private readonly IResourcesService _resourcesService;
    private readonly IAuthorizationService _authorizationService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILoggingService _loggingService;
    private readonly IUserService _userService;
    /// <summary>
    /// Used only by ExtendProvision, to turn the token from a link back into the text "workspace
    /// id|date".
    /// </summary>
    private readonly WorkspaceIdProtection _workspaceIdProtection;
    private readonly IAmazonWorkspaceDetailsService _amazonWorkspaceDetailsService;
    /// <summary>
    /// Used only by WorkspaceAdvisor, which passes it a request together with the workspace's
    /// account and region.
    /// </summary>
    private readonly IWorkSpaceAdvisorService _workSpaceAdvisorService;
    /// <summary>
    /// Records workspace history entries for mode, compute type, volume and virtualization changes.
    /// These are separate from the audit entries written through _loggingService.
    /// </summary>
    private readonly ReportService _reportService;

    /// <summary>
    /// The workspace, configuration and logging services are read from serviceBundle rather than
    /// injected one by one. The details service is taken from the factory. All of them stay fixed
    /// for the life of this controller instance.
    /// </summary>
    public WorkspacesController(
        IServiceBundle serviceBundle,
        IAccountConfigurationService accountConfigurationService,
        IAmazonServiceFactory amazonServiceFactory,
        ITaskService taskService,
        IResourcesService resourcesService,
        IAuthorizationService authorizationService,
        IHttpContextAccessor httpContextAccessor,
        IAmazonCoreService amazonCoreService,
        IUserService userService,
        WorkspaceIdProtection workspaceIdProtection,
        IWorkSpaceAdvisorService workSpaceAdvisorService,
        ReportService reportService)
        : base(serviceBundle)
    {
        _workspaceService = serviceBundle.WorkspacesService;
        _configurationService = serviceBundle.ConfigurationService;
        _accountConfigurationService = accountConfigurationService;
        _amazonServiceFactory = amazonServiceFactory;
        _taskService = taskService;
        _resourcesService = resourcesService;
        _authorizationService = authorizationService;
        _httpContextAccessor = httpContextAccessor;
        _loggingService = serviceBundle.LoggingService;
        _amazonCoreService = amazonCoreService;
        _workspaceIdProtection = workspaceIdProtection;
        _userService = userService;
        _amazonWorkspaceDetailsService = amazonServiceFactory.AmazonWorkspaceDetailsService;
        _workSpaceAdvisorService = workSpaceAdvisorService;
        _reportService = reportService;
    }
    /// <summary>
    /// Reads the signed-in user's name-identifier claim and yields null when the claim is missing.
    /// Callers pass the value to Guid.Parse, which throws on null or on text that is not a GUID.
    /// </summary>
    public string UserId => ((ClaimsIdentity)User.Identity).FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;


    [Authorize(Policy = "Permissions.WorkSpace.ChangeMode")]
    public async Task<IActionResult> ChangeMode(int id)
    {
        var ws = _workspaceService.GetWorkspace(id);

        var model = new ChangeModeViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            RunningModes = new List<RunningMode> { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP }
        };

        return PartialView(model);
    }

    public async Task<IActionResult> Migrate(int id)
    {
        // The bundle list is requested for the workspace's own account and region, so the choices
        // match where the migration request will be sent.
        var ws = _workspaceService.GetWorkspace(id);

        var model = new MigrateViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            Bundles = await _resourcesService.GetBundles(ws.Account, ws.Region)
        };

        return PartialView(model);
    }

    [Authorize(Policy = "Permissions.WorkSpace.Migrate")]
    [HttpPost]
    public async Task<IActionResult> Migrate(MigrateViewModel model)
    {
        // The record is reloaded from the posted database key rather than trusted from the form. A
        // missing record is answered before the try block is entered.
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                var response = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.MigrateWorkspace(ws.Account, ws.Region, model.BundleId, ws.WorkSpId);
                // Only an exact 200 status counts as success; any other status is returned with
                // its code and no audit entry is written. The local record is not changed here.
                // The audit text takes the old bundle from ws.BundleId, so that field must be read
                // before any refresh of the record.
                if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
                {
                    _loggingService.CreateLog("Migrate WorkSpace", $"Migrate WorkSpace ({ws.WorkSpId}) to new bundle ({model.BundleId}) from old bundle ({ws.BundleId})", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspaceController", "Migrate");
                    return Json(new { Success = true });
                }
                return Json(new { Success = false, Message = $"Bad response when creating tag: {response.HttpStatusCode}" });
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            // Exceptions from the AWS call are not rethrown; their message text goes back to the
            // browser in the JSON reply.
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    [Authorize(Policy = "Permissions.WorkSpace.ChangeRebootTime")]
    public async Task<IActionResult> ChangeRebootHour(int id)
    {
        var ws = _workspaceService.GetWorkspace(id);

        // Pre-fills the form with the stored hour, which may be null when no reboot hour is set.
        var model = new ChangeRebootHourViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            RebootHour = ws.Reboothour
        };
        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> ChangeRebootHour(ChangeRebootHourViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
        // Captured before the record is modified, so the audit entry can show the previous hour.
        var oldRebootHour = ws?.Reboothour;

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                // Hours 0 to 23 are stored as given; null or any value outside that range clears
                // the setting. For example, 7 stores 7, while 24 or -1 stores null. The audit text
                // uses model.RebootHour, so an out-of-range 24 is logged as 24 even though null
                // was saved.
                if (model.RebootHour != null && (model.RebootHour >= 0 && model.RebootHour <= 23))
                {
                    ws.Reboothour = model.RebootHour;
                }
                else
                {
                    ws.Reboothour = null;
                }

                // The reboot hour is kept only in the local record; this action sends no AWS
                // request.
                await _workspaceService.UpdateWorkspace(ws);

                _loggingService.CreateLog("Change Reboot Time", $"WorkSpace ({ws.WorkSpId}) reboot hour as been modified from {oldRebootHour} to {model.RebootHour}", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "ChangeRebootHour");

                return Json(new { Success = true });
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }
    }


    [HttpPost]
    public async Task<IActionResult> ChangeMode(ChangeModeViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);

        // Captured before anything changes, so the audit entry can read old mode to new mode.
        var oldMode = ws?.RunningMode;

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                var properties = new WorkspaceProperties
                {
                    RunningMode = model.RunningMode
                };

                // Only AUTO_STOP carries a timeout. ALWAYS_ON sends RunningMode alone and leaves
                // the stored AutoStopMinutes unchanged.
                if (model.RunningMode == RunningMode.AUTO_STOP)
                {
                    // Because ?? binds tighter than ?:, this reads as (AutoStopTime > 16) ? 16 :
                    // (AutoStopTime ?? 1). A null value gives 1 (a null compared with > is false),
                    // 20 is capped to 16, and 3 stays 3. The unit is hours.
                    model.AutoStopTime = model.AutoStopTime > 16 ? 16 : model.AutoStopTime ?? 1;

                    // Converts hours to the minutes the API expects: 16 becomes 960, 1 becomes 60
                    // and 3 becomes 180. The same figure is mirrored into the local record.
                    properties.RunningModeAutoStopTimeoutInMinutes = model.AutoStopTime.Value * 60;
                    ws.AutoStopMinutes = model.AutoStopTime.Value * 60;
                    // The local record is saved here, before the AWS request, so the stored
                    // minutes follow the form even when the request below returns false or throws.
                    await _workspaceService.UpdateWorkspace(ws);
                }

                var request = new ModifyWorkspacePropertiesRequest
                {
                    WorkspaceProperties = properties,
                    WorkspaceId = ws.WorkSpId
                };

                // The lifecycle service reports the outcome as a bool. False produces a failure
                // reply with no message, and the history and audit entries are skipped.
                bool res = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);

                if (res)
                {

                    // The history and audit entries are written only after AWS has accepted the
                    // change.
                    _reportService.LogCreation(ws.WorkSpId, ws.Username, WorkspaceHistoryAction.ToggledPowerMode);

                    _loggingService.CreateLog("Change WorkSpace Mode", $"WorkSpace ({ws.WorkSpId}) running mode as been modified from {oldMode} to {model.RunningMode}", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "ChangeMode");

                    return Json(new { Success = true });
                }
                return Json(new { Success = false });
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    [Authorize(Policy = "Permissions.WorkSpace.ChangeProtocol")]
    public async Task<IActionResult> ChangeProtocol(int id)
    {
        var ws = _workspaceService.GetWorkspace(id);

        var model = new ChangeProtocolViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            Protocol = ws.Protocol == "WSP" ? "PCOIP" : "WSP",
        };
        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> ChangeProtocol(ChangeProtocolViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                // Protocols is a list; this sends exactly one entry, the protocol chosen in the
                // form.
                var properties = new WorkspaceProperties
                {
                    Protocols = new List<string>() { model.Protocol }
                };

                var request = new ModifyWorkspacePropertiesRequest
                {
                    WorkspaceProperties = properties,
                    WorkspaceId = model.WorkSpaceId
                };

                // A false result gives a failure reply with no message. A true result returns
                // success without saving the local record.
                bool res = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);

                if (res)
                {
                    return Json(new { Success = true });
                }
                return Json(new { Success = false });
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    [Authorize(Policy = "Permissions.WorkSpace.ChangeType")]
    public async Task<IActionResult> ChangeType(int id)
    {
        var workspace = _workspaceService.GetWorkspace(id);

        // Compute types are fetched for the workspace's own account and region, so the list
        // matches where the change will be applied.
        List<Compute> computes = await _amazonWorkspaceDetailsService.GetAvailableComputeTypes(workspace.Account, workspace.Region);

        var model = new ChangeTypeViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = workspace.WorkSpId,
            ComputeTypes = computes
        };
        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> ChangeType(ChangeTypeViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);

        // Captured before the change so the audit entry can show the old compute type next to the
        // new one.
        var oldType = ws?.ComputeTypeName;

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                // Only ComputeTypeName is set, so the request leaves the other workspace
                // properties alone.
                var properties = new WorkspaceProperties
                {
                    ComputeTypeName = model.ComputeType
                };

                var request = new ModifyWorkspacePropertiesRequest
                {
                    WorkspaceId = ws.WorkSpId,
                    WorkspaceProperties = properties
                };

                bool res = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);

                if (res)
                {
                    // Runs only after AWS returns true. The history entry, the
                    // ResetAlertCountChangeType call keyed by the WorkSpaces id, and the audit
                    // entry then follow in that order.
                    _reportService.LogCreation(ws.WorkSpId, ws.Username, WorkspaceHistoryAction.ToggledComputeType);

                    await _workspaceService.ResetAlertCountChangeType(ws.WorkSpId);

                    _loggingService.CreateLog("Change Compute Type", $"WorkSpace ({ws.WorkSpId}) compute type as been modified from {oldType} to {model.ComputeType}", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "ChangeType");

                    return Json(new { Success = true });
                }
                return Json(new { Success = false });
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    [Authorize(Policy = "Permissions.WorkSpace.ChangeVolume")]
    public async Task<IActionResult> ChangeVolume(int id)
    {
        var ws = _workspaceService.GetWorkspace(id);

        // Both current sizes are shown, and either volume can be chosen. The option list below is
        // shared by both volumes.
        var model = new ChangeVolumeViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            RootVolumeSizeGib = ws.RootVolume,
            UserVolumeSizeGib = ws.UserVolume,
            VolumeList = new List<string>() { "Root Volume", "User Volume" },
            VolumeOptions = new List<int>()
        };

        var rootVolume = ws.RootVolume;
        var userVolume = ws.UserVolume;

        // A user volume under 50 GiB is offered 50, and one of exactly 50 GiB is offered 80. Above
        // 50 neither option is added.
        if (userVolume < 50)
        {
            model.VolumeOptions.Add(50);
        }
        else if (userVolume == 50)
        {
            model.VolumeOptions.Add(80);
        }

        // A size is offered when either volume is below it, so the one list serves both choices.
        // For example, root 80 and user 50 give [80, 100, 125, …, 500]. Root 175 and user 100 give
        // [125, 150, …, 500]. Both at 500 give an empty list.
        int[] sizes = { 100, 125, 150, 175, 200, 250, 300, 400, 500 };

        foreach (var size in sizes)
        {
            if (rootVolume < size || userVolume < size)
            {
                model.VolumeOptions.Add(size);
            }
        }

        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> ChangeVolume(ChangeVolumeViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);

        // Any selection other than the exact text "Root Volume" is treated as the user volume,
        // both here and when the request is built.
        var oldVolume = model.SelectedVolume == "Root Volume" ? ws?.RootVolume : ws?.UserVolume;

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                var properties = new WorkspaceProperties();

                if (model.SelectedVolume == "Root Volume")
                {
                    // SelectedVolumeSize.Value throws InvalidOperationException when no size was
                    // posted. The catch below returns that message as the failure text.
                    properties.RootVolumeSizeGib = model.SelectedVolumeSize.Value;
                }
                else
                {
                    properties.UserVolumeSizeGib = model.SelectedVolumeSize.Value;
                }

                var request = new ModifyWorkspacePropertiesRequest
                {
                    WorkspaceProperties = properties,
                    WorkspaceId = ws.WorkSpId
                };

                // Only the selected volume's size property is set on the request, so the other
                // volume is left untouched.
                bool res = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);

                if (res)
                {
                    // The history action follows the same root-or-user choice as the request, so
                    // the log matches what was resized.
                    if (model.SelectedVolume == "Root Volume")
                    {
                        _reportService.LogCreation(ws.WorkSpId, ws.Username, WorkspaceHistoryAction.ToggledRootVolume);
                    }
                    else
                    {
                        _reportService.LogCreation(ws.WorkSpId, ws.Username, WorkspaceHistoryAction.ToggledUserVolume);
                    }

                    _loggingService.CreateLog("Change Volume", $"WorkSpace ({ws.WorkSpId}) {model.SelectedVolume} as been modified from {oldVolume} to {model.SelectedVolumeSize}", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "ChangeVolume");

                    return Json(new { Success = true });
                }
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    [Authorize(Policy = "Permissions.WorkSpace.ChangeVirtualization")]
    public async Task<IActionResult> ChangeVirtualization(int id)
    {
        var ws = _workspaceService.GetWorkspace(id);

        var model = new ChangeVirtualizationViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            CurrentState = ws.NestedVirtualizationEnabled
        };

        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> ChangeVirtualization(ChangeVirtualizationViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        try
        {
            if (ModelState.IsValid)
            {
                var properties = new WorkspaceProperties();
                // The requested state is the inverse of the locally stored flag. The form carries
                // no target value, so each successful post toggles.
                properties.NestedVirtualizationEnabled = !ws.NestedVirtualizationEnabled;

                var request = new ModifyWorkspacePropertiesRequest
                {
                    WorkspaceProperties = properties,
                    WorkspaceId = ws.WorkSpId
                };

                bool res = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ModifyWorkspaceProperties(request, ws.Account, ws.Region);

                if (res)
                {
                    _reportService.LogCreation(ws.WorkSpId, ws.Username, WorkspaceHistoryAction.ToggledVirtualization);

                    // The audit text is built before the flag is flipped, so it reads old value to
                    // new value. Moving it after the flip would swap the two.
                    _loggingService.CreateLog("Change Virtualization", $"WorkSpace ({ws.WorkSpId}) has been modified from {ws.NestedVirtualizationEnabled} to {!ws.NestedVirtualizationEnabled}", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "ChangeVirtualization");
                    ws.NestedVirtualizationEnabled = !ws.NestedVirtualizationEnabled;

                    // After the flip this tests the new state: false means virtualization was just
                    // turned off.
                    if (ws.NestedVirtualizationEnabled == false)
                    {
                        // Turning virtualization off removes the "Skip_Convert" tag from the
                        // workspace in AWS. The delete response is not examined.
                        var res2 = await _amazonServiceFactory.AmazonWorkspaceTaggingService.DeleteTag(ws.Account, ws.Region, ws.WorkSpId, "Skip_Convert");
                    }
                    else
                    {
                        // Turning virtualization on also sends a second request that sets
                        // ALWAYS_ON, and mirrors that mode locally. The second request's result is
                        // not examined.
                        var runningModeProperties = new WorkspaceProperties
                        {
                            RunningMode = RunningMode.ALWAYS_ON
                        };

                        var workspaceRunningModeRequest = new ModifyWorkspacePropertiesRequest
                        {
                            WorkspaceProperties = runningModeProperties,
                            WorkspaceId = ws.WorkSpId
                        };

                        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ModifyWorkspaceProperties(workspaceRunningModeRequest, ws.Account, ws.Region);
                        ws.RunningMode = RunningMode.ALWAYS_ON;
                    }

                    // A single save persists the flipped flag and, when it was turned on, the
                    // ALWAYS_ON running mode.
                    await _workspaceService.UpdateWorkspace(ws);
                    return Json(new { Success = true });
                }
                return Json(new { Success = false });
            }

            return Json(new { Success = false, Message = "Invalid data" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    public async Task<IActionResult> Dameware(string id)
    {
        // Builds a one-line batch file in memory that launches the remote-support console. The
        // command line holds the host name filtered by SanitizeHostName, plus the NetBIOS name,
        // remote user and decrypted remote password from the portal configuration.
        var configuration = await _configurationService.GetConfiguration();

        var fileStream = new MemoryStream();
        var streamWriter = new StreamWriter(fileStream);

        // The executable path is wrapped in double quotes because it contains spaces; without them
        // the batch line would split at the first space.
        streamWriter.Write('"');
        streamWriter.Write(@"C:\Program Files (x86)\SolarWinds\DameWare Remote Support\dwrcc.exe");
        streamWriter.Write('"');
        streamWriter.WriteLine($@" -c: -m:{SanitizeHostName(id)} -d:{configuration.NetBiosName} -u:{configuration.RemoteUser} -p:{configuration.RemotePwdDecrypted}");

        // Flush moves the writer's buffered text into the MemoryStream before Close. ToArray still
        // returns the bytes after the stream is closed.
        streamWriter.Flush();
        streamWriter.Close();

        return File(fileStream.ToArray(), "text/plain", "dameware.bat");
    }

    /// <summary>
    /// Moves a temporary workspace's expiry by extendDays counted from its current expiry. Failures
    /// are written to the error log and rethrown so the caller still sees them.
    /// </summary>
    public async Task ExtendWorkspace(int directoryWorkspaceId, int extendDays)
    {
        try
        {
            var ws = _workspaceService.GetWorkspace(directoryWorkspaceId);

            if (ws == null)
            {
                throw new Exception("WorkSpace not found");
            }

            // Only records with a TemporaryExpiration can be extended; a null expiry marks the
            // workspace as not temporary.
            if (ws.TemporaryExpiration == null)
            {
                throw new Exception("Selected WorkSpace is not a temporary provision");
            }

            // Days are added to the stored expiry, not to today. An expiry five days ago plus 3
            // days is still two days ago and is rejected below; plus 7 lands two days ahead and is
            // saved. Negative values are allowed as long as the result is not before today.
            var extensionDate = ws.TemporaryExpiration.Value.AddDays(extendDays);

            if (extensionDate < DateTime.Today)
            {
                throw new Exception("WorkSpace extension date is less than today");
            }

            ws.TemporaryExpiration = extensionDate;
            await _workspaceService.UpdateWorkspace(ws);
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to extend WorkSpace: " + ex.Message, "WorkspacesController", "ExtendWorkspace", LoggingSeverity.Error, ex);

            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    [Authorize(Policy = "Permissions.Navigation.Workspaces")]
    public async Task<IActionResult> Index(IndexViewModel model)

    {
        // Custom settings decide whether the grid shows the username and the real name columns.
        var customSettings = await _configurationService.GetCustomSettings();

        // The flag comes from IsMRR() on the base controller.
        model.IsMmr = await IsMRR();
        model.ShowUsername = customSettings.DisplayUsername;
        model.ShowDisplayName = customSettings.DisplayRealName;
        // Each lookup list for the page's filters is loaded in sequence, one await after another.
        model.Regions = await _resourcesService.GetRegions();
        model.Accounts = await _amazonCoreService.GetAccounts();
        model.Directories = await _resourcesService.GetDirectories(false);
        model.Profiles = await _configurationService.GetAutoProvisionProfiles();

        // Loads the signed-in user's saved grid columns. Guid.Parse throws when the identifier
        // claim is missing or is not a GUID.
        model.UserColumnConfiguration = await _userService.GetUserWorkspaceColumnConfiguration(Guid.Parse(UserId));

        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> JsonWorkspaceData(WorkspaceDataRequest request, CancellationToken cancellationToken = default)
    {
        // Username is overwritten with the signed-in identity, so any value the client posts in
        // that field is ignored.
        request.Username = User.Identity.Name;

        // The query runs through SqlDeadlockRetry.ExecuteAsync, which receives the request's
        // cancellation token. The lambda forwards the token it is handed, not the outer
        // cancellationToken.
        var model = await SqlDeadlockRetry.ExecuteAsync(
            token => _workspaceService.GetFilteredOrderedWorkspaceList(request, token),
            cancellationToken);

        return Ok(model);
    }

    public async Task<IActionResult> GenerateWorkspaceExport(WorkspaceDataRequest request, CancellationToken cancellationToken = default)
    {
        request.Username = User.Identity.Name;

        // A null filter is replaced with an empty filter object before the export query runs.
        if (request.Filter == null)
        {
            request.Filter = new WorkspaceDataFilterRequest();
        }

        var workspaces = await _workspaceService.GetWorkspacesForExport(request);
        // The CSV is built from the full export rows without a column configuration; the
        // "selected" export below narrows the columns.
        var workspaceExportStream = CsvHelper.ConvertToCsvStream(workspaces);

        // The file name carries the server's local time to the minute in yyyyMMddHHmm form.
        var fileName = $"WorkSpaces-{DateTime.Now:yyyyMMddHHmm}.csv";

        return File(workspaceExportStream, "text/csv", fileName);
    }

    public async Task<IActionResult> GenerateSelectedWorkspaceExport(WorkspaceDataRequest request)
    {
        // The null-conditional here yields a null Username when there is no identity, instead of
        // throwing as the other actions would.
        request.Username = User.Identity?.Name;

        request.Filter ??= new WorkspaceDataFilterRequest();

        var workspaces = await _workspaceService.GetWorkspacesForExport(request);
        // The columns come from the user's saved grid configuration. Without one the reply is 400
        // and the rows already fetched are discarded.
        var userConfiguration = await _userService.GetUserWorkspaceColumnConfiguration(Guid.Parse(UserId));

        if (userConfiguration is null)
        {
            return BadRequest("No workspace column configuration was found.");
        }

        var workspaceExportStream = CsvHelper.ConvertToCsvStream(workspaces, userConfiguration);
        var fileName = $"WorkSpaces-Selected-{DateTime.Now:yyyyMMddHHmm}.csv";

        return File(workspaceExportStream, "text/csv", fileName);
    }


    public async Task<IActionResult> ManageTags(int id, int? tagNameId)
    {
        var configuration = await _configurationService.GetConfiguration();
        var ws = _workspaceService.GetWorkspace(id);

        // A WorkSpaces client is created for the workspace's account and region. It is handed to
        // the tagging service, which reads the current tags.
        var awsClient = await _amazonServiceFactory.AmazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
        var tagsResponse = await _amazonServiceFactory.AmazonWorkspaceTaggingService.GetWorkSpaceTags(ws.WorkSpId, ws.Region, awsClient, ws.Account);

        var model = new ManageTagsViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId,
            Tags = tagsResponse.TagList ?? new List<Tag>(),
            TagValues = new List<TagValue>()
        };

        // When fixed tag names are configured, the key is chosen from the configured names instead
        // of being typed.
        if (configuration.TagNames)
        {
            // fixed tags only configured
            model.TagNames = await _configurationService.GetTagNames();

            // The tag name has been changed
            if (tagNameId.HasValue)
            {
                // tagNameId is set when the form is reloaded after a tag name was picked. The
                // choice is echoed back as the selected entry.
                model.SelectedTag = tagNameId;

                var tag = await _configurationService.GetTagName(tagNameId.Value);

                if (tag != null)
                {
                    model.NewKey = tag.Name;

                    // A tag name with fixed values limits the value to its configured list; any
                    // other name allows free text. An unknown id leaves NewKey empty and FreeText
                    // at its default.
                    if (tag.FixedValues)
                    {
                        model.FreeText = false;
                        model.TagValues = await _configurationService.GetTagValues(tagNameId.Value);
                    }
                    else
                    {
                        model.FreeText = true;
                    }
                }
            }

            model.FixedTags = true;
        }

        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> DeleteTag(int workspaceId, string tagName)
    {
        try
        {
            var ws = _workspaceService.GetWorkspace(workspaceId);
            // The tag is removed in AWS first. The local copy is deleted only on a 200 reply, so a
            // refused AWS call leaves both sides unchanged.
            var response = await _amazonServiceFactory.AmazonWorkspaceTaggingService.DeleteTag(ws.Account, ws.Region, ws.WorkSpId, tagName);

            if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
            {
                await _workspaceService.DeleteTag(workspaceId, tagName);

                _loggingService.CreateLog("Delete WorkSpace Tag", $"User removed WorkSpace ({ws.WorkSpId}) tag ({tagName})", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "DeleteTag");

                return Json(new { Success = true });
            }
            return Json(new { Success = false, Message = $"Bad response when deleting tag: {response.HttpStatusCode}" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = "Exception when deleting tag: " + ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> SaveTag(ManageTagsViewModel model)
    {
        try
        {
            // A configured tag name id replaces any typed key. If GetTagName returns null, reading
            // .Name throws and the catch reports it.
            if (model.SelectedTag.HasValue)
            {
                var tagName = await _configurationService.GetTagName(model.SelectedTag.Value);
                model.NewKey = tagName.Name;
            }

            var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);
            var tag = new Amazon.WorkSpaces.Model.Tag
            {
                Key = model.NewKey,
                Value = model.NewValue
            };

            // The literal value "{{date}}" is replaced with today's date in the server's long date
            // format before the tag is sent.
            if (model.NewValue == "{{date}}")
            {
                tag.Value = DateTime.Today.ToLongDateString();
            }

            if (model.NewValue == "{{DD-MMM-YYYY}}")
            {
                tag.Value = DateTime.Today.ToLongDateString();
            }

            // The tag is created in AWS before any local write.
            var response = await _amazonServiceFactory.AmazonWorkspaceTaggingService.CreateTag(ws.Account, ws.Region, ws.WorkSpId, tag);

            if (response.HttpStatusCode == System.Net.HttpStatusCode.OK)
            {
                // The local copy stores the value that was actually sent, after any placeholder
                // substitution, so it matches AWS.
                var portalTag = new PortalTag
                {
                    DirectoryWorkspaceId = model.DirectoryWorkspaceId,
                    TagName = tag.Key,
                    TagValue = tag.Value
                };

                await _workspaceService.CreateTag(portalTag);

                _loggingService.CreateLog("Created WorkSpace Tag", $"User created WorkSpace ({ws.WorkSpId}) tag ({model.NewKey})", ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "SaveTag");

                return Json(new { Success = true });
            }
            return Json(new { Success = false, Message = $"Bad response when creating tag: {response.HttpStatusCode}" });
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = "Exception when creating tag: " + ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ModifyWorkspace(ModifyWorkspaceViewModel model)
    {
        // Looked up by WorkSpaces id. This line sits outside the try block; a null result only
        // surfaces inside the switch when DirectoryWorkspaceId is read, and the catch returns that
        // exception's message.
        var workspace = _workspaceService.GetWorkspaceByWorkSpId(model.Id);

        // Stays "Bad Request" when the action text matches no case or the permission check fails,
        // and is then returned as the failure message.
        string result = "Bad Request";

        try
        {
            switch (model.Action)
            {
                case "STOP":
                    {
                        // One endpoint serves several operations with different permissions, so
                        // each case checks its own policy at run time. A failed check breaks out
                        // with the default result.
                        var authResult1 = await _authorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart");
                        if (!authResult1.Succeeded)
                        {
                            break;
                        }

                        // The lifecycle methods return a string. Only the exact text "OK" is
                        // treated as success further down; any other text becomes the failure
                        // message.
                        result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.StopWorkspace(workspace.DirectoryWorkspaceId);
                        break;
                    }
                case "START":
                    {
                        var authResult1 = await _authorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart");
                        if (!authResult1.Succeeded)
                        {
                            break;
                        }
                        // START also passes the signed-in user's name to the lifecycle service,
                        // which STOP does not.
                        result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.StartWorkspace(workspace.DirectoryWorkspaceId, User.Identity.Name);
                        break;
                    }
                case "REBOOT":
                    {
                        var authResult1 = await _authorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Restart");
                        if (!authResult1.Succeeded)
                        {
                            break;
                        }
                        result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebootWorkspace(workspace.DirectoryWorkspaceId);
                        break;
                    }
                case "RESTORE":
                    {
                        var authResult1 = await _authorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Restore");
                        if (!authResult1.Succeeded)
                        {
                            break;
                        }
                        result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RestoreWorkspace(workspace.DirectoryWorkspaceId);
                        break;
                    }
                case "REBUILD":
                    {
                        var authResult1 = await _authorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Rebuild");
                        if (!authResult1.Succeeded)
                        {
                            break;
                        }
                        // The rebuild is queued as a Hangfire job on the "aws-api" queue, and "OK"
                        // is reported at once. Success here means queued, not rebuilt.
                        BackgroundJob.Enqueue("aws-api", () => _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebuildWorkspace(workspace.DirectoryWorkspaceId));
                        result = "OK";
                        break;
                    }
                case "BOOTMOVE":
                    // A boot move stops and starts the WorkSpace, so it needs the stop/start permission.
                    if (!(await _authorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart")).Succeeded)
                    {
                        break;
                    }
                    // Uses the same stop/start policy as the STOP and START cases. SamAccount is
                    // passed on from the posted form.
                    result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.BootMoveWorkspace(workspace.DirectoryWorkspaceId, model.SamAccount);
                    break;
            }
        }
        catch (Exception ex)
        {
            return Json(new { Success = false, Message = ex.Message });
        }

        // Compares against the exact text "OK"; any other value, including "ok", gives a failure
        // reply carrying that text.
        if (result == "OK")
        {
            return Json(new { Success = true });
        }
        else
        {
            return Json(new { Success = false, Message = result });
        }

    }

    /// <summary>
    /// Produces a two-line RDP file: auto connect is switched on and the full address is the
    /// filtered id. It is served as text/plain under a .rdp name.
    /// </summary>
    public IActionResult Rdp(string id)
    {
        var fileStream = new MemoryStream();
        var streamWriter = new StreamWriter(fileStream);

        streamWriter.WriteLine("auto connect:i:1");
        streamWriter.WriteLine("full address:s:" + SanitizeHostName(id));

        streamWriter.Flush();
        streamWriter.Close();

        return File(fileStream.ToArray(), "text/plain", "workspace.rdp");
    }

    public IActionResult MSRA(string computername)
    {
        var fileStream = new MemoryStream();
        TextWriter streamWriter = new StreamWriter(fileStream);

        // Writes a single batch line that starts Windows Remote Assistance with /offerRA aimed at
        // the filtered computer name.
        streamWriter.WriteLine("C:\\Windows\\System32\\msra.exe /offerRA " + SanitizeHostName(computername));

        streamWriter.Flush();
        streamWriter.Close();

        return File(fileStream.ToArray(), "text/plain", "MSRA.bat");
    }

    /// <summary>
    /// Keeps letters, digits, '.', '-', '_' and ':' and drops every other character, such as
    /// spaces, quotes and '&amp;'. For example, "ws-01 &amp; x" becomes "ws-01x".
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits. Null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string SanitizeHostName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return new string(value.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ':').ToArray());
    }

    [Authorize(Policy = "Permissions.WorkSpace.Terminate")]
    public async Task<IActionResult> ScheduleWorkspaceTermination(int id)
    {
        var ws = _workspaceService.GetWorkspace(id);

        var model = new ScheduleWorkspaceTerminationViewModel
        {
            DirectoryWorkspaceId = id,
            WorkSpaceId = ws.WorkSpId
        };

        return PartialView(model);
    }

    [HttpPost]
    public async Task<IActionResult> ScheduleWorkspaceTermination(ScheduleWorkspaceTerminationViewModel model)
    {
        var ws = _workspaceService.GetWorkspace(model.DirectoryWorkspaceId);

        if (ws == null)
        {
            return Json(new { Success = false, Message = "WorkSpace not found" });
        }

        if (ModelState.IsValid)
        {
            // No termination happens here. The action only stores a portal task at step
            // ScheduledForDeletion, dated for the chosen day, with DeleteComputerObject set and
            // the current computer name copied in, and makes no AWS call.
            PortalTask task = new PortalTask
            {
                Account = ws.Account,
                ActionDateTime = model.TerminationDate.Value,
                DeleteComputerObject = true,
                UpdateTime = DateTime.Now,
                originalcomputername = ws.ComputerName,
                DirectoryId = ws.DirectoryId,
                Initiator = User.Identity.Name,
                message = "Termination Scheduled",
                Step = (int)TaskStep.ScheduledForDeletion,
                workspaceid = ws.WorkSpId,
                WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                UserName = ws.Username
            };

            await _taskService.Add(task);

            // The audit text shows the date with ToLongDateString, in the server's culture.
            _loggingService.CreateLog("Termination Scheduled", "User has scheduled a WorkSpace (" + ws.WorkSpId + ") termination for: " + model.TerminationDate.Value.ToLongDateString(), ws.WorkSpId, ws.Username, User.Identity.Name, LoggingSeverity.Info, "WorkspacesController", "ScheduleWorkspaceTermination");

            return Json(new { Success = true });
        }

        return Json(new { Success = false, Message = "Invalid data" });
    }

    [Authorize(Policy = "Permissions.WorkSpace.Terminate")]
    public async Task<IActionResult> TerminateWorkspace(int id)
    {
        var principal = User.Identity.Name;

        // The signed-in name is passed as the initiator. The outcome is not examined, and the
        // browser is redirected to Index either way.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.TerminateWorkspace(id, principal);

        return RedirectToAction("Index");
    }

    [HttpGet]
    public async Task<IActionResult> ViewWorkspaceDetailsByName(string id)
    {
        // Resolves a WorkSpaces id to the database key, then reuses ViewWorkspaceDetails by
        // calling it directly.
        var ws = _workspaceService.GetWorkspaceByWorkSpId(id);

        var result = await ViewWorkspaceDetails(ws.DirectoryWorkspaceId);

        return result;
    }

    [Authorize(Policy = "Permissions.WorkSpace.View")]
    [HttpGet]
    public async Task<IActionResult> ViewWorkspaceDetails(int id)
    {
        try
        {
            // The local record is refreshed from AWS before the model is built, so the details
            // reflect current state. A failure in this refresh also leads to the
            // WorkspaceUnavailable view.
            await _amazonServiceFactory.AmazonWorkspaceUpdateService.UpdateWorkspace(id);

            // A new builder is created per request from this controller's own services; it does
            // the lookup and shaping of the details model.
            var workspaceDetailsViewModelService = new WorkspaceDetailsViewModelService(
                _configurationService, _workspaceService, _amazonServiceFactory, _taskService, _loggingService);
            
            var result = await workspaceDetailsViewModelService.BuildAsync(id);

            // A record the builder cannot find gets the NoWorkSpace partial rather than an error.
            if (result.NotFound)
                return PartialView("NoWorkSpace");

            // History is attached after the build, keyed by the WorkSpaces id of the built
            // workspace.
            result.Model.WorkspaceHistory = await _workspaceService.GetWorkspaceHistory(result.Model.ThisWorkspace.WorkSpId);
            return PartialView("ViewWorkspaceDetails", result.Model);
        }
        catch (Exception ex)
        {
            // Every error is logged and shown as the WorkspaceUnavailable partial, so the details
            // panel never receives an exception page.
            _loggingService.CreateErrorLog("Error fetching workspace: " + ex.Message, "WorkspacesController", "ViewWorkspaceDetails", LoggingSeverity.Error, ex);
            return PartialView("WorkspaceUnavailable");
        }
    }

    /// <summary>
    /// Returns icon markup for the CloudWatch panel. An empty string means no icon, which happens
    /// when the latest version is unknown or cannot be parsed.
    /// </summary>
    private string GetClientVersionStatusIcon(string installedVersion, string latestVersion)
    {
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            return string.Empty;
        }

        // A missing or malformed installed version gets the warning icon with the "unavailable or
        // invalid" title, as long as a latest version is known.
        if (!TryGetFirstThreeVersionParts(installedVersion, out var installed))
        {
            return "<i class=\"fa fa-circle text-warning\" title=\"Client version unavailable or invalid\"></i>";
        }

        if (!TryGetFirstThreeVersionParts(latestVersion, out var latest))
        {
            return string.Empty;
        }

        if (installed.CompareTo(latest) < 0)
            return "<i class=\"fa fa-circle text-warning\" title=\"Client update available\"></i>";
        
        return "<i class=\"fa fa-circle text-success\" title=\"Client is up to date\"></i>";
    }

    private bool TryGetFirstThreeVersionParts(string versionString, out Version version)
    {
        // Set before any check so the out value is 0.0.0 on every failure path.
        version = new Version(0, 0, 0);

        if (string.IsNullOrWhiteSpace(versionString))
        {
            return false;
        }

        var versionParts = versionString.Split('.');

        // At least three dot-separated parts are needed: "5.11" is rejected, and "5.11.0.1234" is
        // accepted with everything after the third part ignored.
        if (versionParts.Length < 3)
        {
            return false;
        }

        // Each of the first three parts must parse as an int. "5.x.0" fails here, and "5. 11.0"
        // parses because int.TryParse allows surrounding whitespace.
        if (!int.TryParse(versionParts[0], out var major) ||
            !int.TryParse(versionParts[1], out var minor) ||
            !int.TryParse(versionParts[2], out var build))
        {
            return false;
        }

        version = new Version(major, minor, build);
        return true;
    }

    public async Task<IActionResult> GetCloudWatchDetails(int id)
    {
        var model = new WorkspaceCloudWatchData();

        try
        {
            var ws = _workspaceService.GetWorkspace(id);

            if (ws == null)
            {
                // An unknown id returns the empty model with status 200 instead of an error.
                return Ok(model);
            }

            var account = _configurationService.GetAwsAccount(ws.Account);

            // A missing account entry or an empty LogGroup stops the lookup early, with an
            // informational message in both fields.
            if (account is null || string.IsNullOrEmpty(account.LogGroup))
            {
                model.ClientIp = "<span class='text-info'>CloudWatch configuration is invalid</span>";
                model.WorkspaceClient = "<span class='text-info'>CloudWatch configuration is invalid</span>";
                return Ok(model);
            }

            // The IP saved at the last lookup is the starting value; a CloudWatch snapshot below
            // replaces it.
            model.ClientIp = ws.LoginIpAddress;

            // The snapshot is read from the account's configured log group for this workspace,
            // account and region.
            var logSnapshot = await _amazonServiceFactory.AmazonCloudWatchService.GetWorkspaceLogSnapshotWithFallback(
                ws.WorkSpId,
                ws.Account,
                ws.Region,
                account.LogGroup);

            if (logSnapshot != null)
            {
                var lastDetail = logSnapshot.detail;
                // Looks up the newest client for the platform reported in the log event. A null
                // reply makes the version below null, which yields an empty icon.
                var latestClientVersionInfo = await GetLatestWorkSpaceClientVersion(lastDetail.clientPlatform);
                var clientVersionIcon = GetClientVersionStatusIcon(lastDetail.clientVersion, latestClientVersionInfo?.Version);
                // The text combines the status icon, client product name, platform and installed
                // version into one line.
                model.WorkspaceClient = $"{clientVersionIcon} {lastDetail.workspacesClientProductName} - {lastDetail.clientPlatform} ({lastDetail.clientVersion})";
                model.ClientIp = lastDetail.clientIpAddress;
                model.ClientIpRaw = lastDetail.clientIpAddress;

                if (lastDetail.loginTime != default)
                {
                    var s = lastDetail.loginTime.ToLocalTime();   // Convert from UTC to local time
                }

                // LoginEvents holds just this one snapshot.
                model.LoginEvents = new List<WorkSpaceLogEvent.logevent>() { logSnapshot };

                // update the WS to record the IP address
                ws.LoginIpAddress = lastDetail.clientIpAddress;
                // Saving the latest client IP makes it the starting value the next time the panel
                // loads.
                await _workspaceService.UpdateWorkspace(ws);
            }
            else
            {
                model.LoginEvents = new List<WorkSpaceLogEvent.logevent>();
                model.ClientIp = "<span class='text-info'>No CloudWatch data found</span>";
                model.WorkspaceClient = "<span class='text-info'>No CloudWatch data found</span>";
            }

            // LastLogin comes from the local record's LastConnect, not from CloudWatch, and is
            // formatted as short date plus short time.
            if (ws.LastConnect.HasValue)
            {
                var localDateLastDisconnect = ws.LastConnect.Value;
                model.LastLogin = localDateLastDisconnect.ToShortDateString() + " " + localDateLastDisconnect.ToShortTimeString();
            }
            else
            {
                model.LastLogin = "<span class='text-danger'>Last activity not found</span>";
            }
        }
        catch (Exception ex)
        {
            // On any exception both fields switch to error markup; other fields set earlier, such
            // as LoginEvents, keep their values. The reply is still 200.
            model.ClientIp = "<span class='text-danger'>Error fetching CloudWatch data</span>";
            model.WorkspaceClient = "<span class='text-danger'>Error fetching CloudWatch data</span>";
            _loggingService.CreateErrorLog("Error fetching CloudWatch logs: " + ex.Message, "WorkspacesController", "ViewWorkspaceDetails", LoggingSeverity.Error, ex);
        }

        return Ok(model);
    }

    private async Task<WorkSpaceClientVersionInfo> GetLatestWorkSpaceClientVersion(string os)
    {
        try
        {
            // The version service lives under the licensing URL's /api/information/ path; the
            // request below appends clientversion?os=.
            var baseUrl = AppInfo.LicensingUrl + "/api/information/";
            var configuration = await _configurationService.GetConfiguration();

            // The proxy address comes from configuration, and UseProxy follows the UseSystemProxy
            // setting. The handler and client are disposed after this one request.
            using (var httpClientHandler = new HttpClientHandler()
                   {
                       Proxy = new WebProxy(configuration.ProxyAddress),
                       UseProxy = configuration.UseSystemProxy
                   })

            using (var client = new HttpClient(httpClientHandler))
            {
                client.BaseAddress = new Uri(baseUrl);
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // The platform text from the log event is sent unchanged as the os query value.
                var httpResponse = await client.GetAsync($"clientversion?os={os}");

                if (httpResponse.IsSuccessStatusCode)
                {
                    var responseContent = httpResponse.Content.ReadAsStringAsync().Result;

                    return Newtonsoft.Json.JsonConvert.DeserializeObject<WorkSpaceClientVersionInfo>(responseContent);
                }
                else
                {
                    // A non-success status returns null. An exception is logged and also returns
                    // null, so callers see null as "latest version unknown".
                    return null;
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Error getting latest workspace version - " + ex.Message, "WorkspacesController", "GetLatestWorkSpaceClientVersion", LoggingSeverity.Error, ex);
            return null;
        }
    }

    public async Task<IActionResult> GetSessionGraphs(int id, DateTime date)
    {
        var config = await _configurationService.GetConfiguration();

        var ws = _workspaceService.GetWorkspace(id);
        // The trace identifier and the start time are used only for the diagnostic log entry
        // below.
        var traceIdentifier = HttpContext.TraceIdentifier;
        var start = DateTime.Now;

        // Define a list to hold the metric buckets
        var metricBuckets = new List<MetricChartImageViewModel>
{
    // Session Metrics
    new MetricChartImageViewModel { Group = "Session", CloudWatchName = "InSessionLatency", Title = "Session Latency", Height = 200, Unit = "ms", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Session", CloudWatchName = "SessionLaunchTime", Title = "Session Launch Time", Height = 200, Unit = "ms", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Session", CloudWatchName = "TCPRetransmissionRate", Title = "Session Packet Loss", Height = 200, Unit = "%", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Session", CloudWatchName = "SessionDisconnect", Title = "Session Disconnect", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },

    // Bandwidth Metrics
    new MetricChartImageViewModel { Group = "Bandwidth", CloudWatchName = "Bandwidth", Title = "Bandwidth", Height = 200, Unit = "Mbps", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Bandwidth", CloudWatchName = "BandwidthInbound", Title = "Bandwidth Inbound", Height = 200, Unit = "Mbps", GraphSeries = new List<GraphSeries>() },

    // Connection Metrics
    new MetricChartImageViewModel { Group = "Connection", CloudWatchName = "ConnectionAttempt", Title = "Connection Attempt", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Connection", CloudWatchName = "ConnectionFailure", Title = "Connection Failure", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Connection", CloudWatchName = "ConnectionSuccess", Title = "Connection Success", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Connection", CloudWatchName = "Available", Title = "Available", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Connection", CloudWatchName = "UserConnected", Title = "User Connected", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Connection", CloudWatchName = "UpTime", Title = "Up Time", Height = 200, Unit = "mins", GraphSeries = new List<GraphSeries>() },

    // CPU Metrics
    new MetricChartImageViewModel { Group = "CPU", CloudWatchName = "CPUQueueLength", Title = "CPU Queue Length", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "CPU", CloudWatchName = "CPUUsage", Title = "CPU Usage", Height = 200, Unit = "%", GraphSeries = new List<GraphSeries>() },

    // Memory Metrics
    new MetricChartImageViewModel { Group = "Memory", CloudWatchName = "MemoryPageHardFaults", Title = "Memory Page Hard Faults", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Memory", CloudWatchName = "MemoryUsage", Title = "Memory Usage", Height = 200, Unit = "%", GraphSeries = new List<GraphSeries>() },

    // Volume Metrics
    new MetricChartImageViewModel { Group = "Volumes", CloudWatchName = "RootVolumeDiskIOQueueLength", Title = "Root Volume Disk I/O Queue Length", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Volumes", CloudWatchName = "RootVolumeDiskUsage", Title = "Root Volume Disk Usage", Height = 200, Unit = "%", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Volumes", CloudWatchName = "UserVolumeDiskIOQueueLength", Title = "User Volume Disk I/O Queue Length", Height = 200, Unit = "Count", GraphSeries = new List<GraphSeries>() },
    new MetricChartImageViewModel { Group = "Volumes", CloudWatchName = "UserVolumeDiskUsage", Title = "User Volume Disk Usage", Height = 200, Unit = "%", GraphSeries = new List<GraphSeries>() }
};

        // The twenty buckets above are fixed, and their titles, units and heights come only from
        // that list. With DisableCloudWatch set, no bucket receives data, every chart is empty and
        // HasImage is false.
        if (!config.DisableCloudWatch)
        {
            if (config.DiagnosticLogging)
            {
                DiagnosticLog(traceIdentifier, start, "WorkspacesController", "ViewWorkspaceDetails", "Fetch All CloudWatch Metrics");
            }

            // Now populate the GraphSeries for each bucket
            var response = await _amazonServiceFactory.AmazonCloudWatchService.GetWorkspaceMetricsAsync(ws.Account, ws.Region, ws.WorkSpId, date);

            // Assign each GraphSeries to its corresponding MetricChartImageViewModel
            foreach (var graphSeries in response)
            {
                // Series are matched to buckets by CloudWatch metric name, ignoring case. A name
                // with no bucket is dropped, and several series with the same name all go to one
                // bucket and share its chart.
                var bucket = metricBuckets.FirstOrDefault(x => string.Equals(x.CloudWatchName, graphSeries.Name, StringComparison.OrdinalIgnoreCase));

                if (bucket is not null)
                {
                    bucket.GraphSeries.Add(graphSeries);
                }
            }
        }

        // Generate images for each metric bucket
        foreach (var bucket in metricBuckets)
        {
            // Every chart is 400 wide and uses the bucket's height. A bucket with no plottable
            // points gets an empty string.
            bucket.Base64Png = CreateMetricChartBase64Png(bucket.GraphSeries, bucket.Title, 400, bucket.Height);
            // HasImage follows the series count, not the image. A bucket whose series hold only
            // null values gets HasImage true with an empty image string.
            bucket.HasImage = bucket.GraphSeries.Any();
        }


        var model = new ViewWorkspaceDetailsViewModel
        {
            ThisWorkspace = new WorkspacePropertiesDto(ws),
            MetricCharts = metricBuckets,
            SessionDate = date
        };

        return PartialView(model);
    }

    /// <summary>
    /// Draws all series on one chart with a shared padded Y range, five guide lines and HH:mm time
    /// labels. It returns the rendered image bytes as base64, or an empty string when no point has
    /// a value.
    /// </summary>
    public string CreateMetricChartBase64Png(List<GraphSeries> series, string title, int width = 400, int height = 200)
    {
        var plot = new Plot();

        var lineColor = ScottPlot.Color.FromHex("#7239ea");
        var gridColor = ScottPlot.Color.FromHex("#f1f1f4");
        var textColor = ScottPlot.Color.FromHex("#7e8299");

        // All points with a Y value from every series are flattened into one list to find a single
        // Y range for the whole chart.
        var allPoints = series
            .SelectMany(s => s.Points)
            .Where(p => p.YValue != null)
            .OrderBy(p => p.XValue)
            .ToList();

        // With nothing to draw, the empty string tells the caller there is no image.
        if (!allPoints.Any())
            return string.Empty;

        // ---- X axis ----
        var xAxis = plot.Axes.DateTimeTicksBottom();
        // The cast expects ScottPlot's DateTimeAutomatic generator for the DateTime bottom axis.
        // The labels show only hours and minutes, so a range crossing midnight repeats times.
        var tickGen = (DateTimeAutomatic)xAxis.TickGenerator;
        tickGen.LabelFormatter = dt => dt.ToString("HH:mm");

        // ---- Lines ----
        plot.HideGrid();

        var minY = allPoints.Min(p => p.YValue.Value);
        var maxY = allPoints.Max(p => p.YValue.Value);

        // Guards against a flat series. When min equals max, as with every value at 5, the range
        // becomes 5 to 6, which avoids zero height and zero padding.
        if (Math.Abs(maxY - minY) < 0.000001)
        {
            maxY = minY + 1;
        }

        // Adds 8% of the range above and below. For min 0 and max 100 the padding is 8, giving -8
        // to 108. A flat 5 becomes 4.92 to 6.08.
        var paddingY = (maxY - minY) * 0.08;
        var paddedMinY = minY - paddingY;
        var paddedMaxY = maxY + paddingY;
       
        // ---- Subtle horizontal guide lines ----
        var gridLineCount = 5;

        for (int i = 0; i < gridLineCount; i++)
        {
            // Spreads five levels evenly across the padded range, including both ends. The 0 to
            // 100 example gives lines at -8, 21, 50, 79 and 108.
            var yLevel = paddedMinY + ((paddedMaxY - paddedMinY) * i / (gridLineCount - 1));
            var line = plot.Add.HorizontalLine(yLevel);
            line.Color = gridColor;
            line.LineWidth = 1;
        }

        // ---- Plot metric points ----
        foreach (var serie in series)
        {
            // Plot points
            var points = serie.Points
                .Where(x => x.YValue.HasValue)
                .OrderBy(x => x.XValue)
                .ToList();

            // A series without values is skipped. Null points are removed rather than drawn as
            // gaps, so the line joins across missing samples. Every series shares one colour and
            // has no markers.
            if (points.Any())
            {
                var xData = points.Select(x => x.XValue).ToArray();
                var yData = points.Select(x => x.YValue.Value).ToArray();

                var scatter = plot.Add.Scatter<DateTime, double>(xData, yData);
                scatter.Color = lineColor;
                scatter.LineWidth = 1.5f;
                scatter.MarkerSize = 0;
            }
        }

        // ---- Set limits ----
        plot.Axes.SetLimitsY(paddedMinY, paddedMaxY);
        // Y is pinned to the padded range computed above, and X is fitted to the plotted times.
        plot.Axes.AutoScaleX();

        // The frame lines are removed and the right and top axes are hidden, so only left and
        // bottom tick labels remain.
        plot.Axes.Left.FrameLineStyle.Width = 0;
        plot.Axes.Right.FrameLineStyle.Width = 0;
        plot.Axes.Top.FrameLineStyle.Width = 0;
        plot.Axes.Bottom.FrameLineStyle.Width = 0;
        plot.Axes.Right.IsVisible = false;
        plot.Axes.Top.IsVisible = false;

        plot.Axes.Left.TickLabelStyle.ForeColor = textColor;
        plot.Axes.Bottom.TickLabelStyle.ForeColor = textColor;
        plot.Axes.Left.Label.Text = "";
        plot.Axes.Bottom.Label.Text = "";

        // Clean background
        plot.FigureBackground.Color = Colors.White;
        plot.DataBackground.Color = Colors.White;

        // ---- Export ----
        var imageBytes = plot.GetImageBytes(width, height, ImageFormat.Bmp);
        // The base64 text lets the view embed the image inline without a separate request.
        return Convert.ToBase64String(imageBytes);
    }

    public async Task<IActionResult> ProcessInformation(string computerName, string username, DateTime? date)
    {
        // With no date given, the view covers today from midnight. The process list and startup
        // metrics both use this same start.
        DateTime from = date ?? DateTime.Now.Date;

        var model = new ProcessInformationViewModel
        {
            Username = username,
            ComputerName = computerName,
            ProcessDate = from,
            Processes = await _workspaceService.GetWorkspaceProcessForDate(computerName, from),
            StartupMetrics = await _userService.GetUserStartupData(username, from)
        };

        return PartialView(model);
    }

    public async Task<IActionResult> ProcessGraph(string computerName, string processName, DateTime? date)
    {
        // With no date given, the start is exactly 24 hours before now, not midnight, while
        // ProcessDate keeps only the date part. A request at 10:30 fetches data from 10:30 the
        // previous day and shows the previous day's date.
        DateTime from = date ?? DateTime.Now.AddHours(-24);
        var processData = await _workspaceService.GetProcessHistory(computerName, processName, from);
        // The aggregated rows are split by their Type text; rows whose type is neither "CPU" nor
        // "Memory" are not shown.
        var aggregatedData = GraphingTools.AggregateStatData(processData);

        var model = new ProcessGraphViewModel
        {
            ProcessName = processName,
            ComputerName = computerName,
            ProcessDate = from.Date,
            CpuData = aggregatedData.Where(x => x.Type == "CPU").ToList(),
            MemData = aggregatedData.Where(x => x.Type == "Memory").ToList()
        };

        return PartialView(model);
    }

    public async Task<IActionResult> GetIpLocation(string ip)
    {
        // The fallback result: the view shows "IP not found" with no coordinates when the lookup
        // fails.
        Models.Dto.City map = new Models.Dto.City
        {
            Title = "IP not found",
            Latitude = null,
            Longitude = null,
            Distance = null,
            Region = ""
        };

        // An empty IP returns a dedicated partial without any network call.
        if (string.IsNullOrEmpty(ip))
        {
            return PartialView("_LocationUnavailable");
        }

        try
        {
            var config = await _configurationService.GetConfiguration();

            // When geolocation is switched off in configuration, no lookup is made.
            if (!config.GeoLocationEnabled)
            {
                return PartialView("_GeoLocationDisabled");
            }

            var licensingUrl =
                AppInfo.LicensingUrl + "/api/iplookup/?ip=" + ip + "&apiKey=YOUR_API_KEY";

            using var httpClient = new HttpClient();

            var request = new HttpRequestMessage(HttpMethod.Get, licensingUrl);
            var response = await httpClient.SendAsync(request);

            // A non-2xx reply throws HttpRequestException. The catch below logs it as a warning
            // and the default map is returned.
            response.EnsureSuccessStatusCode();

            var responseData = await response.Content.ReadAsStringAsync();
            var resultData = Newtonsoft.Json.JsonConvert.DeserializeObject<ipInfo>(responseData);

            // Only the city name and coordinates are copied from the lookup reply.
            map.Title = resultData.cityName;
            map.Latitude = resultData.latitude;
            map.Longitude = resultData.longitude;

            // Distance to the nearest region is optional: a null result leaves Distance null and
            // Region empty. If this call throws, the catch still returns the map with the city
            // already filled in.
            var distanceData = await _workspaceService.GeDistanceToRegion(ip);
            if (distanceData is not null)
            {
                map.Distance = distanceData.DistanceKm.ToString();
                map.Region = distanceData.RegionName;
            }

            return PartialView(map);
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "WorkspacesController", "GetIpLocation", LoggingSeverity.Warning,
                ex);
        }

        return PartialView(map);
    }

    [HttpPost]
    public async Task<IActionResult> ProcessSelected([FromBody] List<int> workspaceIds)
    {
        try
        {
            //get the config default
            var portalConfiguration = await _configurationService.GetConfiguration();

            //get the AWS account
            var account = await _accountConfigurationService.GetAwsMasterAccountAsync();

            // Compute types come from the master account and the portal's default region, not from
            // the regions of the selected workspaces.
            var model = new ProcessSelectedViewModel
            {
                // get the configured compute types
                ComputeType = await _amazonWorkspaceDetailsService.GetAvailableComputeTypes(account.AccountId, portalConfiguration.Region)
            };

            // A null list yields a single placeholder action with Id -1, which BulkProcess rejects
            // on submit.
            if (workspaceIds == null)
            {
                model.Actions = new List<Actions>
                {
                    new Actions
                    {
                        Id = -1,
                        Name = "No Selections Made"
                    }
                };

                model.BulkCount = 0;
                model.WorkSpacesToProcess = new List<int>();
                return PartialView(model);
            }

            // populate the options for bulk processing
            model.Actions = new List<Actions>();

            // Members of the SuperAdmin role get the full list without policy checks. Other users
            // get an action only when its policy passes. BulkProcess checks the mapped policy
            // again for whatever action is submitted.
            if (!User.IsInRole("SuperAdmin"))
            {
                var stopstart = await UserHasPolicyAsync("Permissions.WorkSpace.StopStart");

                if (stopstart)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.Stop,
                        Name = "STOP"
                    });

                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.Start,
                        Name = "START"
                    });
                }

                // One ChangeMode policy unlocks both running-mode actions, as it does for the
                // single-workspace ChangeMode form.
                var changemode = await UserHasPolicyAsync("Permissions.WorkSpace.ChangeMode");

                if (changemode)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.ToggleAutoStop,
                        Name = "Change to AUTOSTOP"
                    });

                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.ToggleAlwaysOn,
                        Name = "Change to ALWAYSON"
                    });
                }

                var restart = await UserHasPolicyAsync("Permissions.WorkSpace.Restart");

                if (restart)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.Restart,
                        Name = "REBOOT"
                    });
                }

                var rebuild = await UserHasPolicyAsync("Permissions.WorkSpace.Rebuild");

                if (rebuild)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.Rebuild,
                        Name = "REBUILD"
                    });
                }

                var restore = await UserHasPolicyAsync("Permissions.WorkSpace.Restore");

                if (restore)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.Restore,
                        Name = "RESTORE"
                    });
                }

                var terminate = await UserHasPolicyAsync("Permissions.WorkSpace.Terminate");

                if (terminate)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.Terminate,
                        Name = "TERMINATE"
                    });
                }

                var migrate = await UserHasPolicyAsync("Permissions.WorkSpace.Migrate");

                if (migrate)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.MigrateProfile,
                        Name = "MIGRATE"
                    });
                }

                // The ChangeType policy adds both the compute type and the protocol entries to
                // this menu. BulkProcess maps the protocol action to the ChangeProtocol policy.
                var changeType = await UserHasPolicyAsync("Permissions.WorkSpace.ChangeType");

                if (changeType)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.ModifyComputeType,
                        Name = "Change Compute Type"
                    });

                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.ModifyProtocol,
                        Name = "Change Protocol"
                    });
                }

                // The Terminate policy is evaluated a second time, to offer scheduled termination
                // next to immediate termination.
                var scheduleTerminateRequest = await UserHasPolicyAsync("Permissions.WorkSpace.Terminate");

                if (scheduleTerminateRequest)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.ScheduleTerminationRequest,
                        Name = "Schedule Termination"
                    });
                }

                var addTags = await UserHasPolicyAsync("Permissions.WorkSpace.AddTags");

                if (addTags)
                {
                    model.Actions.Add(new Actions
                    {
                        Id = (int)BulkAction.AddTag,
                        Name = "Add Tag"
                    });
                }
            }

            else
            {
                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.Stop,
                    Name = "Stop"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.Start,
                    Name = "Start"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.ToggleAutoStop,
                    Name = "Change to AUTOSTOP"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.ToggleAlwaysOn,
                    Name = "Change to ALWAYSON"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.Restart,
                    Name = "Reboot"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.Rebuild,
                    Name = "Rebuild"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.Restore,
                    Name = "Restore"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.Terminate,
                    Name = "Terminate"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.MigrateProfile,
                    Name = "Migrate"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.ModifyComputeType,
                    Name = "Change Compute Type"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.ModifyProtocol,
                    Name = "Change Protocol"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.ScheduleTerminationRequest,
                    Name = "Schedule Termination"
                });

                model.Actions.Add(new Actions
                {
                    Id = (int)BulkAction.AddTag,
                    Name = "Add Tag"
                });
            }

            //get the bundles
            var bundles = await _resourcesService.GetBundles();

            // The ids are copied into a new list carried by the form, so the bulk submit posts
            // back the same selection.
            model.BulkCount = workspaceIds.Count;
            model.WorkSpacesToProcess = workspaceIds.ToList();
            // Bundles here come from GetBundles with no account or region, unlike the
            // single-workspace Migrate form.
            model.Bundles = bundles;
            model.TagNames = await _configurationService.GetTagNames();
            // Tells the view whether tag keys come from the configured names or are typed freely.
            model.FixedTags = portalConfiguration.TagNames;

            return PartialView(model);
        }
        catch (Exception ex)
        {
            // Errors are logged and answered with JSON rather than the partial, so the caller must
            // handle both shapes.
            _loggingService.CreateErrorLog("Error bulk processing action", "WorkSpacesController", "ProcessSelected", LoggingSeverity.Error, ex);
            return Json(new { Success = false, Message = "An error occurred preparing the bulk process. Please try again." });
        }
    }

    /// <summary>
    /// Rebuilds only the tag value part of the tag form when another tag name is chosen, using the
    /// same rules as ManageTags. An unknown id leaves NewKey null and FreeText at its default.
    /// </summary>
    public async Task<IActionResult> UpdateTagValueDropdown(int tagNameId)
    {
        var model = new ManageTagsViewModel();
        model.SelectedTag = tagNameId;

        var tag = await _configurationService.GetTagName(tagNameId);

        if (tag != null)
        {
            model.NewKey = tag.Name;

            if (tag.FixedValues)
            {
                model.FreeText = false;
                model.TagValues = await _configurationService.GetTagValues(tagNameId);
            }
            else
            {
                model.FreeText = true;
            }
        }

        return PartialView(model);
    }

    /// <summary>
    /// The plain Authorize only requires a signed-in user on top of the class policy; the
    /// permission for the chosen action is checked against actionMap below.
    /// </summary>
    [HttpPost]
    [Authorize]
    public async Task<IActionResult> BulkProcess(ProcessSelectedViewModel model)
    {
        var username = User.Identity.Name;

        // Catches the placeholder action from an empty selection before validation runs.
        if (model.SelectedAction == -1 || model.WorkSpacesToProcess == null)
        {
            return Json(new { Success = false, Message = "No WorkSpaces Selected to Process" });
        }

        if (!ModelState.IsValid)
        {
            return Json(new { Success = false, Message = ModelStateErrors() });
        }

        // The comparison lowercases the input first, so "Confirm" and "CONFIRM" both pass while
        // "confirmed" fails.
        if (model.ConfirmString.ToLower() != "confirm")
        {
            return Json(new { Success = false, Message = "Confirmation not correct" });
        }

        // A configured tag name id replaces any typed key, as in SaveTag, before the value is
        // copied into each job.
        if (model.SelectedTag.HasValue)
        {
            var tagName = await _configurationService.GetTagName(model.SelectedTag.Value);
            model.NewKey = tagName.Name;
        }

        // Maps each bulk action id to the policy that guards it. An action missing from this map
        // is rejected as invalid, so a new BulkAction value needs an entry here as well as in
        // ProcessSelected.
        var actionMap = new Dictionary<int, BulkWorkspaceAction>
        {
            { (int)BulkAction.Stop, new BulkWorkspaceAction("Permissions.WorkSpace.StopStart") },
            { (int)BulkAction.Start, new BulkWorkspaceAction("Permissions.WorkSpace.StopStart") },
            { (int)BulkAction.ToggleAutoStop, new BulkWorkspaceAction("Permissions.WorkSpace.ChangeMode") },
            { (int)BulkAction.ToggleAlwaysOn, new BulkWorkspaceAction("Permissions.WorkSpace.ChangeMode") },
            { (int)BulkAction.Restart, new BulkWorkspaceAction("Permissions.WorkSpace.Restart") },
            { (int)BulkAction.Rebuild, new BulkWorkspaceAction("Permissions.WorkSpace.Rebuild") },
            { (int)BulkAction.Restore, new BulkWorkspaceAction("Permissions.WorkSpace.Restore") },
            { (int)BulkAction.Terminate, new BulkWorkspaceAction("Permissions.WorkSpace.Terminate") },
            { (int)BulkAction.MigrateProfile, new BulkWorkspaceAction("Permissions.WorkSpace.Migrate") },
            { (int)BulkAction.ModifyComputeType, new BulkWorkspaceAction("Permissions.WorkSpace.ChangeType") },
            { (int)BulkAction.ModifyProtocol, new BulkWorkspaceAction("Permissions.WorkSpace.ChangeProtocol") },
            { (int)BulkAction.ScheduleTerminationRequest, new BulkWorkspaceAction("Permissions.WorkSpace.Terminate") },
            { (int)BulkAction.AddTag, new BulkWorkspaceAction("Permissions.WorkSpace.AddTags") }
        };

        try
        {
            // An id outside the map, such as a tampered form value, is rejected before any
            // authorization or queuing.
            if (!actionMap.TryGetValue(model.SelectedAction, out var selectedBulkAction))
            {
                ModelState.AddModelError("", "The selected bulk action is not valid.");
                return Json(new { Success = false, Message = ModelStateErrors() });
            }

            if (actionMap.ContainsKey(model.SelectedAction))
            {
                // The permission check uses the policy from the map, so a user cannot reach an
                // action by posting an id that the menu left out.
                var actionResult = await _authorizationService.AuthorizeAsync(User, selectedBulkAction.Policy);

                if (!actionResult.Succeeded)
                {
                    ModelState.AddModelError("", "You do not have permission to perform the selected bulk action.");
                    return Json(new { Success = false, Message = ModelStateErrors() });
                }

                if (model.SelectedAction == (int)BulkAction.MigrateProfile)
                {
                    // Migration is checked once across the whole selection; the bundle must be
                    // valid for every selected workspace before any job is queued.
                    var checkBundleMigration = await _amazonServiceFactory.AmazonValidationService.CheckBundleMigrationValid(model.WorkSpacesToProcess, model.NewBundle);

                    if (!checkBundleMigration)
                    {
                        ModelState.AddModelError("", "The bundle selected is not common across all WorkSpaces selected.");
                        return Json(new { Success = false, Message = ModelStateErrors() });
                    }
                }

                if (model.SelectedAction == (int)BulkAction.ScheduleTerminationRequest)
                {
                    // Scheduled termination needs a date. The check happens here because the same
                    // form serves actions that need no date.
                    if (model.TerminationDate is null)
                    {
                        ModelState.AddModelError("", "No Date Specified");
                        return Json(new { Success = false, Message = ModelStateErrors() });
                    }
                }

                // Queues one Hangfire job per workspace on the "aws-api" queue, carrying a copy of
                // the attributes. Success means every job was queued, not that any has run.
                foreach (var workspaceId in model.WorkSpacesToProcess)
                {
                    try
                    {
                        var jobAttributes = new BulkWorkspaceJobAttributes
                        {
                            SelectedAction = model.SelectedAction,
                            DirectoryWorkspaceId = workspaceId,
                            Username = username,
                            Type = model.Type, // Reboot or Terminate
                            TerminationDate = model.TerminationDate,
                            NewKey = model.NewKey, // Change Tag - TagName
                            NewValue = model.NewValue,  // Change Tag - TagValue
                            NewBundle = model.NewBundle
                        };

                        BackgroundJob.Enqueue<BulkWorkspaceJob>("aws-api", job => job.ExecuteAsync(jobAttributes));
                    }
                    catch (Exception ex)
                    {

                        // If queuing fails, the loop stops and a failure reply is sent; jobs
                        // already queued for earlier workspaces stay queued.
                        var ws = _workspaceService.GetWorkspace(workspaceId);

                        _loggingService.CreateErrorLog($"Error during bulk process WorkSpace ({ws.WorkSpId}): " + ex.Message, "WorkspacesController", "BulkProcess", LoggingSeverity.Error, ex);

                        return Json(new { Success = false });
                    }
                }
            }

            if (ModelState.ErrorCount > 0)
                return Json(new { Success = false });
            
            return Json(new { Success = true });
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Error actioning bulk process", "WorkspacesController", "BulkProcess", LoggingSeverity.Error, ex);

            ModelState.AddModelError("", ex.Message);
            return Json(new { Success = false, Message = ModelStateErrors() });
        }
    }

    /// <summary>
    /// Evaluates a named policy for the current request's user taken from IHttpContextAccessor;
    /// ProcessSelected uses it to build the action menu.
    /// </summary>
    public async Task<bool> UserHasPolicyAsync(string policyName)
    {
        var principal = _httpContextAccessor.HttpContext.User;
        var authResult = await _authorizationService.AuthorizeAsync(principal, policyName);

        return authResult.Succeeded;
    }

    [HttpGet]
    public async Task<IActionResult> CreateWorkSpaceImage(int workspaceId)
    {
        var ws = _workspaceService.GetWorkspace(workspaceId);

        CreateWorkSpaceImageViewModel model = new CreateWorkSpaceImageViewModel()
        {
            DirectoryWorkSpaceId = workspaceId
        };
        return PartialView(model);
    }

    [Authorize(Policy = "Permissions.WorkSpace.CopyImage")]
    [HttpPost]
    public async Task<IActionResult> CreateWorkSpaceImage(CreateWorkSpaceImageViewModel model)
    {
        var workspace = _workspaceService.GetWorkspace(model.DirectoryWorkSpaceId);

        // The live state is read from AWS, not from the local record, and anything other than
        // AVAILABLE stops image creation.
        var wsResponse = await _amazonServiceFactory.AmazonSupportService.GetWorkSpace(workspace.Account, workspace.Region, workspace.WorkSpId);
        
        if (wsResponse.State != WorkspaceState.AVAILABLE)
        {
            model.Error = "Unable to create WorkSpace until state is AVAILABLE";

            return PartialView(model);
        }
        
        // Any whitespace in the name is rejected, so "My Image" fails and "My_Image" passes. This
        // check runs before ModelState validation.
        if (model.Name.Any(char.IsWhiteSpace))
        {
            model.Error = "Image name cannot contain spaces. Please use underscores or hyphens instead.";
            return PartialView(model);
        }

        if (ModelState.IsValid)
        {
            var newImageId = await _amazonServiceFactory.AmazonWorkspaceImageService.CreateImageFromWorkspace(workspace.WorkSpId, workspace.Account, workspace.Region, model.Name, model.Description);
            model.NewImageId = newImageId;

            // An empty or null image id from the image service is treated as failure, and the
            // details are left to the logs.
            if (string.IsNullOrEmpty(newImageId))
            {
                model.Error = "An error occurred whilst creating image, please check the logs";
                return PartialView(model);
            }

            string email = User.Identity.Name;
    
            // Queues the completion email on Hangfire's default queue, since no queue is named.
            // Hangfire resolves IAmazonWorkspaceImageService when the job runs. The signed-in name
            // is passed as the recipient address.
            BackgroundJob.Enqueue<IAmazonWorkspaceImageService>(task => task.EmailWhenCopyComplete(newImageId, workspace.Account, workspace.Region, email));

            return PartialView("CreateImageStarted", model);
        }

        return PartialView(model);
    }

    [AllowAnonymous]
    public async Task<IActionResult> ExtendProvision(string token)
    {
        try
        {
            var model = new ExtendProvisionViewModel();

            // The token is turned back into "workspace id|date" text, which is split on '|' below.
            var tokenData = _workspaceIdProtection.Unprotect(token);

            var params1 = tokenData.Split('|');

            model.WorkspaceId = params1[0];
            // DateTime.Parse reads the date in the server's current culture, so the date text in
            // the token has to match that format.
            model.ExtensionDate = DateTime.Parse(params1[1]);

            var ws = _workspaceService.GetWorkspaceByWorkSpId(model.WorkspaceId);

            if (ws == null)
            {
                throw new Exception("WorkSpace not found");
            }

            // A date earlier than today is rejected; today itself is accepted.
            if (model.ExtensionDate < DateTime.Today)
            {
                throw new Exception("WorkSpace extension date is less than today");
            }

            // The expiry is set to the token's date directly, unlike ExtendWorkspace, which adds
            // days to the stored expiry.
            ws.TemporaryExpiration = model.ExtensionDate;
            await _workspaceService.UpdateWorkspace(ws);

            return View(model);
        }
        catch (Exception)
        {
            // Any failure, including a token that cannot be read, split or parsed, shows the
            // failed view and writes no log entry.
            return View("ExtendProvisionFailed");
        }
    }

    [HttpGet]
    public async Task<IActionResult> ResendWelcomeEmail(int directoryWorkSpaceId)
    {
        var username = User.Identity.Name;

        // The service result is returned as JSON unchanged, with the signed-in name passed along.
        var result = await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ResendWelcomeEmail(directoryWorkSpaceId, username);

        return Json(result);
    }

    public async Task<IActionResult> WorkspaceAdvisor(string workspaceId)
    {
        // A 72-hour look-back cut into 5-minute periods spans 864 periods.
        var request = new WorkSpaceAdvisorRequest
        {
            WorkspaceId = workspaceId,
            LookbackPeriod = TimeSpan.FromHours(72),
            MetricPeriod = TimeSpan.FromMinutes(5)
        };

        // The workspace is looked up by its WorkSpaces id only to supply the account and region
        // for the investigation.
        var ws = _workspaceService.GetWorkspaceByWorkSpId(workspaceId);

        var result = await _workSpaceAdvisorService.InvestigateAsync(request, ws.Account, ws.Region);
        return Ok(result);
    }
}
