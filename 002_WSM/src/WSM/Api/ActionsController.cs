/*
 * Exposes HTTP POST endpoints that let an outside caller run lifecycle operations on one
 * WorkSpace, plus two endpoints that record enrollment events reported by client machines. Every
 * lifecycle action follows the same sequence: write a trace line through the core service, create
 * a portal log entry, load the configuration and compare its Id with the supplied apiKey, look up
 * the stored workspace record, then pass that record's DirectoryWorkspaceId to the lifecycle
 * service taken from the factory. A bad key or a missing workspace returns a normal JsonResult
 * carrying a message string, not an error status. EntraJoin and IntuneEnrollment instead identify
 * the machine by computer name and answer with BadRequest, NotFound, Ok or 500.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Models;
using Services;
using Services.AmazonWsm;

namespace WSM.Api;

/// <summary>
/// Routes resolve to api/Actions/{action route}, and each action reads its arguments as simple
/// string parameters bound by the framework.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class ActionsController : ControllerBase
{
    private readonly IConfigurationService _configurationService;
    private readonly ILoggingService _loggingService;
    private readonly IAmazonCoreService _amazonCoreService;
    /// <summary>
    /// The factory itself is kept because every action reads AmazonWorkspaceLifecycleService from
    /// it at call time, while the core service is read from it only once in the constructor.
    /// </summary>
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    private readonly IWorkspacesService _workspacesService;

    /// <summary>
    /// Logging, configuration and workspace lookups come from the bundle; the Amazon services come
    /// from the factory.
    /// </summary>
    public ActionsController(IServiceBundle serviceBundle, IAmazonServiceFactory amazonServiceFactory)
    {
        _loggingService = serviceBundle.LoggingService;
        _configurationService = serviceBundle.ConfigurationService;
        _amazonCoreService = amazonServiceFactory.AmazonCoreService;
        _workspacesService = serviceBundle.WorkspacesService;
        _amazonServiceFactory = amazonServiceFactory;
    }

    /// <summary>
    ///     Reboot WorkSpace
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="samAccount"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("RebootWorkSpace")]
    public async Task<IActionResult> RebootWorkSpace(string apiKey, string samAccount, string workSpaceId, string requester)
    {
        // The "API Action" fallback is used only in the log text; CreateLog still receives the raw
        // requester, which may be null.
        var requestedBy = requester ?? "API Action";
        // The trace line and the log entry are written before the key check, so rejected and
        // unknown-workspace requests are still recorded.
        _amazonCoreService.WriteToFile($"AC24 API Reboot request by {requestedBy} {DateTime.Now}");
        _loggingService.CreateLog("API Reboot request", "API Reboot request by " + requestedBy, workSpaceId, samAccount, requester, LoggingSeverity.Information, "ActionsController", "RebootWorkspace", LogSource.Portal);
        var configuration = await _configurationService.GetConfiguration();
        // Both sides are upper-cased before comparing, so the key match ignores case, e.g. "abc"
        // matches "ABC". The null checks come first, so ToUpper is never reached on a null key or
        // a null configuration; either case returns "Invalid API key".
        if (configuration == null || apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper()) return new JsonResult("Invalid API key");
        // The lookup must match both the WorkSpace id and the account name, so a valid id paired
        // with the wrong account returns the not-found message.
        var workspace = _workspacesService.GetWorkspaceByWorkSpIdAndUsername(workSpaceId, samAccount);
        if (workspace == null) return new JsonResult("Workspace could not be found");
        // The lifecycle call gets the DirectoryWorkspaceId from the stored record, not the
        // workSpaceId the caller sent.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebootWorkspace(workspace.DirectoryWorkspaceId);
        // This reply is sent only after the awaited call completes; exceptions from the
        // configuration, lookup or lifecycle calls are not caught in this action.
        return new JsonResult("OK. See WSM Dashboard for additional information.");
    }
    
    /// <summary>
    /// Recovery reboot
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="samAccount"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("RecoveryRebootWorkSpace")]
    public async Task<IActionResult> RecoveryRebootWorkSpace(string apiKey, string samAccount, string workSpaceId, string requester)
    {

        // Runs the same key and lookup sequence as RebootWorkSpace; only the lifecycle call
        // differs.
        var requestedBy = requester ?? "API Action";
        _amazonCoreService.WriteToFile($"AC59 API Recovery Reboot request by {requestedBy} {DateTime.Now}");
        _loggingService.CreateLog("API Recovery Reboot request", "API Recovery Reboot request by " + requestedBy, workSpaceId, samAccount, requester, LoggingSeverity.Information, "ActionsController", "RecoveryRebootWorkspace", LogSource.Portal);
        var configuration = await _configurationService.GetConfiguration();
        if (configuration == null || apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper()) return new JsonResult("Invalid API key");
        var workspace = _workspacesService.GetWorkspaceByWorkSpIdAndUsername(workSpaceId, samAccount);
        if (workspace == null) return new JsonResult("Workspace could not be found");
        // Unlike a plain reboot, BootMoveWorkspace also receives the caller's samAccount together
        // with the directory id.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.BootMoveWorkspace(workspace.DirectoryWorkspaceId, samAccount);
        return new JsonResult("OK. See WSM Dashboard for additional information.");
    }

    /// <summary>
    ///     Rebuild WorkSpace
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="samAccount"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("RebuildWorkSpace")]
    public async Task<IActionResult> RebuildWorkSpace(string apiKey, string samAccount, string workSpaceId, string requester)
    {

        // Same sequence as the other actions; the log title text differs from the message text.
        var requestedBy = requester ?? "API Action";
        _amazonCoreService.WriteToFile($"AC90 API Rebuild request by {requestedBy} {DateTime.Now}");
        _loggingService.CreateLog("AAPI Rebuild request", "API Rebuild request by " + requestedBy, workSpaceId, samAccount, requester, LoggingSeverity.Information, "ActionsController", "RebuildWorkspace", LogSource.Portal);
        var configuration = await _configurationService.GetConfiguration();
        if (configuration == null || apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper()) return new JsonResult("Invalid API key");
        var workspace = _workspacesService.GetWorkspaceByWorkSpIdAndUsername(workSpaceId, samAccount);
        if (workspace == null) return new JsonResult("Workspace could not be found");
        // Hands the rebuild to the lifecycle service; progress after this point is reported
        // through the dashboard, not through this reply.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebuildWorkspace(workspace.DirectoryWorkspaceId);
        return new JsonResult("OK. See WSM Dashboard for additional information.");
    }

    /// <summary>
    ///     Restore WorkSpace
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="samAccount"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("RestoreWorkSpace")]
    public async Task<IActionResult> RestoreWorkSpace(string apiKey, string samAccount, string workSpaceId, string requester)
    {
        // Same guard and lookup path as the other lifecycle actions.
        var requestedBy = requester ?? "API Action";

        _amazonCoreService.WriteToFile($"AC121 API Restore request by {requestedBy} {DateTime.Now}");
        _loggingService.CreateLog("API Restore request", "API Restore request by " + requestedBy, workSpaceId, samAccount, requester, LoggingSeverity.Information, "ActionsController", "RestoreWorkspace", LogSource.Portal);
        var configuration = await _configurationService.GetConfiguration();
        if (configuration == null || apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper()) return new JsonResult("Invalid API key");
        var workspace = _workspacesService.GetWorkspaceByWorkSpIdAndUsername(workSpaceId, samAccount);
        if (workspace == null) return new JsonResult("Workspace could not be found");
        // The restore goes through the lifecycle service, keyed by the record's directory id.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RestoreWorkspace(workspace.DirectoryWorkspaceId);
        return new JsonResult("OK. See WSM Dashboard for additional information.");
    }

    /// <summary>
    ///     Terminate WorkSpace
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="samAccount"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("TerminateWorkSpace")]
    public async Task<IActionResult> TerminateWorkSpace(string apiKey, string samAccount, string workSpaceId, string requester)
    {
        // The log text for this action calls the request a "Terminate Reboot" request.
        var requestedBy = requester ?? "API Action";
        _amazonCoreService.WriteToFile($"AC78 API Terminate Reboot request by {requestedBy} {DateTime.Now}");
        _loggingService.CreateLog("API Terminate Reboot request", "API Terminate Reboot request by " + requestedBy, workSpaceId, samAccount, requester, LoggingSeverity.Information, "ActionsController", "TerminateWorkspace", LogSource.Portal);
        var configuration = await _configurationService.GetConfiguration();
        if (configuration == null || apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper()) return new JsonResult("Invalid API key");
        var workspace = _workspacesService.GetWorkspaceByWorkSpIdAndUsername(workSpaceId, samAccount);
        if (workspace == null) return new JsonResult("Workspace could not be found");
        // The raw requester is passed on, so the lifecycle service may receive null here, not the
        // "API Action" fallback.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.TerminateWorkspace(workspace.DirectoryWorkspaceId, requester);
        return new JsonResult("OK. See WSM Dashboard for additional information.");
    }

    /// <summary>
    ///     Start WorkSpace
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="samAccount"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("StartWorkSpace")]
    public async Task<IActionResult> StartWorkSpace(string apiKey, string samAccount, string workSpaceId, string requester)
    {
        // Same guard and lookup path as the other lifecycle actions.
        var requestedBy = requester ?? "API Action";
        _amazonCoreService.WriteToFile($"AC185 API Start request by {requestedBy} {DateTime.Now}");
        _loggingService.CreateLog("API Start request", "API Start request by " + requestedBy, workSpaceId, samAccount, requester, LoggingSeverity.Information, "ActionsController", "StartWorkspace", LogSource.Portal);
        var configuration = await _configurationService.GetConfiguration();
        if (configuration == null || apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper()) return new JsonResult("Invalid API key");
        var workspace = _workspacesService.GetWorkspaceByWorkSpIdAndUsername(workSpaceId, samAccount);
        if (workspace == null) return new JsonResult("Workspace could not be found");
        // The actor passed to StartWorkspace is always the fixed string "System", whatever
        // requester the caller supplied.
        await _amazonServiceFactory.AmazonWorkspaceLifecycleService.StartWorkspace(workspace.DirectoryWorkspaceId, "System");
        return new JsonResult("OK. See WSM Dashboard for additional information.");
    }

    /// <summary>
    ///     Change WorkSpace Compute Type
    /// </summary>
    /// <param name="apiKey"></param>
    /// <param name="workSpaceId"></param>
    /// <param name="requester"></param>
    /// <param name="computeType"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("ChangeComputeType")]
    public async Task<IActionResult> ChangeComputeType(string apiKey, string workSpaceId, string requester, string computeType)
    {
        // This is the only lifecycle action wrapped in try/catch: any exception from logging,
        // configuration, lookup or the change itself becomes an error message JsonResult.
        try
        {
            var requestedBy = requester ?? "API Action";
            _amazonCoreService.WriteToFile($"AC234 API ChangeComputeType request by {requestedBy} {DateTime.Now}");
            // No account is supplied to this endpoint, so an empty string fills the account slot
            // of the log entry.
            _loggingService.CreateLog("API ChangeComputeType request", "API ChangeComputeType request by " + requestedBy, workSpaceId, "", requester, LoggingSeverity.Information, "ActionsController", "ChangeComputeType", LogSource.Portal);
            var configuration = await _configurationService.GetConfiguration();
            if (configuration == null || (apiKey == null || configuration.Id.ToString().ToUpper() != apiKey.ToUpper())) return new JsonResult("Invalid API key");
            // The lookup uses the WorkSpace id alone, with no account-name match as the other
            // actions require.
            var workspace = _workspacesService.GetWorkspaceByWorkSpId(workSpaceId);
            if (workspace == null) return new JsonResult("Workspace could not be found");
            // computeType is passed through exactly as received; this method does not check it
            // against any list.
            await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ChangeWorkSpaceType(workspace.DirectoryWorkspaceId, computeType, requester);
            return new JsonResult("OK. See WSM Dashboard for additional information.");
        }
        catch (Exception ex)
        {
            // The failure is logged with Information severity, and "System" fills the account
            // slot.
            _loggingService.CreateLog("Change Compute Type", $"API Change ComputeType WorkSpace ({workSpaceId}) To {computeType} failed: - {ex.Message}", workSpaceId, "System", requester, LoggingSeverity.Information, "ActionsController", "ChangeWorkSpaceType", LogSource.Portal);
            // The reply echoes the requested compute type, e.g. "Error. Change Compute Type To X
            // failed" for computeType X.
            return new JsonResult("Error. Change Compute Type To " + computeType + " failed");
        }
    }

    /// <summary>
    ///     Client Calls To log - Entra Joins, Intune Enrollments etc.
    /// </summary>
    /// <param name="computerName"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("EntraJoin")]
    public async Task<IActionResult> EntraJoin([FromQuery] string computerName)
    {
        // Blank or whitespace names are rejected before any lookup. This endpoint takes no API
        // key; the computer name alone identifies the machine.
        if (string.IsNullOrWhiteSpace(computerName))
            return BadRequest("computerName is required.");

        try
        {
            // Unlike the lifecycle actions, this lookup is asynchronous and keyed by computer
            // name.
            var workspace = await _workspacesService.GetWorkspace(computerName);

            if (workspace == null)
                return NotFound($"Workspace with computer name '{computerName}' could not be found.");

            // The log entry uses the record's WorkSpId and the fixed requester "SecureStart".
            _loggingService.CreateLog(
                "API EntraJoin",
                "API EntraJoin request by " + computerName,
                workspace.WorkSpId,
                "",
                "SecureStart",
                LoggingSeverity.Information,
                "ActionsController",
                "EntraJoin",
                LogSource.Portal
            );

            // The event is recorded against the directory id from the record.
            await _amazonServiceFactory.AmazonWorkspaceLifecycleService
                .LogEntraJoin(workspace.DirectoryWorkspaceId);

            return Ok();
        }
        catch (Exception ex)
        {
            // The record may not have loaded when the failure happens, so the computer name is
            // logged in the WorkSpace id slot, with Error severity.
            _loggingService.CreateLog(
                "EntraJoin Error",
                $"API EntraJoin Computer ({computerName}) failed: - {ex.Message}",
                computerName,
                "System",
                "SecureStart",
                LoggingSeverity.Error,
                "ActionsController",
                "EntraJoin",
                LogSource.Portal
            );

            // The caller receives a bare 500 with no body; details exist only in the log.
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }
    
    
    /// <summary>
    /// Mirrors EntraJoin step for step, except that it logs and forwards an Intune enrollment.
    /// </summary>
    [HttpPost]
    [Route("IntuneEnrollment")]
    public async Task<IActionResult> IntuneEnrollment([FromQuery] string computerName)
    {
        if (string.IsNullOrWhiteSpace(computerName))
            return BadRequest("computerName is required.");

        try
        {
            // Resolved by computer name as in EntraJoin; a missing record returns 404.
            var workspace = await _workspacesService.GetWorkspace(computerName);

            if (workspace == null)
                return NotFound($"Workspace with computer name '{computerName}' could not be found.");

            _loggingService.CreateLog(
                "API IntuneEnrollment",
                "API IntuneEnrollment request by " + computerName,
                workspace.WorkSpId,
                "",
                "SecureStart",
                LoggingSeverity.Information,
                "ActionsController",
                "IntuneEnrollment",
                LogSource.Portal
            );

            // Records the enrollment against the record's directory id.
            await _amazonServiceFactory.AmazonWorkspaceLifecycleService
                .LogIntuneEnrollment(workspace.DirectoryWorkspaceId);

            return Ok();
        }
        catch (Exception ex)
        {
            // Logs the failure with the computer name in the WorkSpace id slot, then returns a
            // bare 500.
            _loggingService.CreateLog(
                "API IntuneEnrollment Failed",
                $"API IntuneEnrollment Computer ({computerName}) failed: - {ex.Message}",
                computerName,
                "System",
                "SecureStart",
                LoggingSeverity.Error,
                "ActionsController",
                "IntuneEnrollment",
                LogSource.Portal
            );

            return StatusCode(StatusCodes.Status500InternalServerError);
        }
    }
}
