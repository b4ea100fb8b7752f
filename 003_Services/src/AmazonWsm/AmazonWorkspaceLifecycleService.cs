/*
 * Changes the running mode, auto-stop timeout, streaming protocol and compute type of Amazon
 * WorkSpaces through the WorkSpaces ModifyWorkspaceProperties call, and recomputes each
 * WorkSpace's daily reboot hour from its tags. Every public method takes a database id, loads the
 * DirectoryWorkspaces row, and uses its Account and Region to get a WorkSpaces client from the
 * client factory. Most methods open and dispose their own context from the factory; BootMove and
 * ChangeAutoStopTime work on a context the caller owns. Boot moves chain Hangfire jobs so a
 * WorkSpace is stopped, started and, if it was AlwaysOn, switched back over several minutes.
 * Failures are caught and logged or written to file, not rethrown.
 */
using System.Diagnostics;
using System.Net;
using Amazon.EC2;
using Amazon.Pricing;
using Amazon.Pricing.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using ClosedXML.Excel;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph.Models;
using Models.Context;
using Services.Entra;

namespace Services.AmazonWsm;

public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
{
    private readonly IAmazonClientFactory _amazonClientFactory;
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly IAmazonSupportService _amazonSupportService;
    private readonly IAmazonWorkspaceCommunicationService _amazonWorkspaceCommunicationService;
    private readonly ICommunicationService _communicationService;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Lets each method create its own short-lived WsmContext with await using, so a method or a
    /// Hangfire job never shares change tracking with another call unless a context is passed in.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILoggingService _loggingService;
    private readonly ReportService _reportService;
    private readonly IGraphGroupService _graphGroupService;
    private readonly IAmazonValidationService _amazonValidationService;
    private readonly IActiveDirectoryService _activeDirectoryService;
    private readonly IIntuneDeviceService _intuneDeviceService;



    /// <summary>
    /// Besides storing the injected services, copies the retry limit from the core service into the
    /// static MaxRetries on every construction, so the most recently built instance sets the limit
    /// that all instances use.
    /// </summary>
    public AmazonWorkspaceLifecycleService(IHttpContextAccessor httpContextAccessor,
        IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService,
        IAmazonClientFactory amazonClientFactory, IAmazonValidationService validationService,
        IAmazonWorkspaceCommunicationService amazonWorkspaceCommunicationService,
        ILoggingService loggingService, ICommunicationService communicationService, ReportService reportService, IAmazonSupportService amazonSupportService,
        IConfigurationService configurationService, IGraphGroupService graphGroupService, IActiveDirectoryService activeDirectoryService, IIntuneDeviceService intuneDeviceService)
    {
        _httpContextAccessor = httpContextAccessor;
        _contextFactory = contextFactory;
        _amazonCoreService = amazonCoreService;
        _amazonClientFactory = amazonClientFactory;
        _amazonValidationService = validationService;
        _loggingService = loggingService;
        _communicationService = communicationService;
        _reportService = reportService;
        _amazonSupportService = amazonSupportService;
        _configurationService = configurationService;
        _graphGroupService = graphGroupService;
        _amazonWorkspaceCommunicationService = amazonWorkspaceCommunicationService;
        _intuneDeviceService = intuneDeviceService;
        MaxRetries = _amazonCoreService.GetRetries();
        _activeDirectoryService = activeDirectoryService;
    }

    /// <summary>
    /// Upper bound for the retry loops in ChangeToAlwaysOn and ChangeToAutoStop, which count
    /// Retries from 1 while Retries &lt;= MaxRetries. With 3, up to three calls are made; with 0 or
    /// less, no AWS call is made and the method returns without logging anything.
    /// </summary>
    public static int MaxRetries;

    /// <summary>
    /// Switches one WorkSpace to ALWAYS_ON with a single AWS call and no retry. A history entry and
    /// an info log are written only when AWS answers 200; an unknown id does nothing, and errors go
    /// only to the core service's file log.
    /// </summary>
    public async Task AlwaysOn(int id, string username = "")
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var ws = await db.DirectoryWorkspaces.FindAsync(id);
            if (ws != null)
            {
                var wsClient = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
                var properties = new WorkspaceProperties { RunningMode = RunningMode.ALWAYS_ON };
                var request = new ModifyWorkspacePropertiesRequest
                { WorkspaceProperties = properties, WorkspaceId = ws.WorkSpId };

                var response = await wsClient.ModifyWorkspacePropertiesAsync(request);
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    _reportService.LogCreation(ws.WorkSpId, ws.Username,
                        Models.Enums.WorkspaceHistoryAction.ModeChange);
                    // An empty or null caller name is recorded as "System" so that scheduled or
                    // bulk runs still have an actor in the log.
                    if (string.IsNullOrEmpty(username)) username = "System";
                    _loggingService.CreateLog("Bulk Process", "Change to AlwaysOn", ws.WorkSpId, ws.Username, username,
                        Models.Enums.LoggingSeverity.Info,
                        "AmazonWorkspaceLifecycleService", "AlwaysOn");
                }
            }
        }
        catch (Exception r)
        {
            _amazonCoreService.WriteToFile("Error Changing Mode to AllwaysOn " + id + " " + r.Message + " " +
                                           DateTime.Now);
        }
    }

    /// <summary>
    /// Works only when the portal configuration's Reboot flag is set; a missing configuration row
    /// throws and is logged as critical by the outer catch. For each WorkSpace it settles
    /// Reboothour (default 3, or the value of the configured reboot tag) and stores it as
    /// RebootTime, then runs the two batch reboot passes on the same context.
    /// </summary>
    public async Task AutoRebootAll()
    {
        try
        {
            _amazonCoreService.WriteToFile("AS5595 AutoReboot Check " + DateTime.Now);

            await using var db =await _contextFactory.CreateDbContextAsync();
            var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();

            if (configuration.Reboot)
            {
                // Include loads each WorkSpace's tags with it, because the tag lookups below run
                // in memory on this list and would see no tags otherwise.
                var workspaces = await db.DirectoryWorkspaces.Include(x => x.WorkspaceTags).ToListAsync();
                foreach (var ws in workspaces)
                    try
                    {
                        // A WorkSpace with no reboot hour gets 3, so that Reboothour.Value further
                        // down never meets null.
                        if (ws.Reboothour == null)
                        {
                            ws.Reboothour = 3;
                            db.SaveChanges();
                        }

                        // The tag match is an exact, case-sensitive string comparison against the
                        // configured tag name, done in memory after ToListAsync.
                        if (ws.WorkspaceTags.Any(x => x.TagName == configuration.RebootTag))
                        {
                            // FirstOrDefault cannot return null here because Any has just matched
                            // the same predicate.
                            var tagValue = ws.WorkspaceTags.FirstOrDefault(x => x.TagName == configuration.RebootTag)
                                .TagValue;
                            // A tag that exists but has an empty value gives the default hour 3
                            // instead of the tag value.
                            if (string.IsNullOrEmpty(tagValue))
                            {
                                ws.Reboothour = 3;
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                // A tag value of "22" gives Reboothour 22 and RebootTime 22:00:00.
                                // A value that is not an integer makes int.Parse throw; the empty
                                // catch below skips the rest of this WorkSpace, so its RebootTime
                                // keeps its previous value.
                                ws.Reboothour = int.Parse(tagValue);
                                await db.SaveChangesAsync();
                            }
                        }

                        // Turns the whole hour into a time of day, for example 3 into 03:00:00,
                        // and saves it immediately so each WorkSpace is stored on its own.
                        ws.RebootTime = new TimeSpan(ws.Reboothour.Value, 0, 0);
                        await db.SaveChangesAsync();
                    }
                    catch
                    {
                    }

                // The batch passes run only after every WorkSpace's reboot time has been saved,
                // and share this context with the loop above.
                await BatchAutoRebootAllwaysOn(db);
                await BatchAutoRebootAutoStop(db);
            }
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message, "AmazonWorkspaceLifecycleService", "AutoReboot",
                Models.Enums.LoggingSeverity.Critical, e);
            _amazonCoreService.WriteToFile("AS5066 AutoReboot failed to complete " + e.Message + DateTime.Now);
        }
    }

    /// <summary>
    /// Same single-call flow as AlwaysOn but sets AUTO_STOP. On failure it also writes a critical
    /// error log, not just a file line.
    /// </summary>
    public async Task AutoStop(int id, string username = "")
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var ws = await db.DirectoryWorkspaces.FindAsync(id);
            if (ws != null)
            {
                var wsClient = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
                var properties = new WorkspaceProperties { RunningMode = RunningMode.AUTO_STOP };
                var request = new ModifyWorkspacePropertiesRequest
                { WorkspaceProperties = properties, WorkspaceId = ws.WorkSpId };

                var response = await wsClient.ModifyWorkspacePropertiesAsync(request);
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    _reportService.LogCreation(ws.WorkSpId, ws.Username,
                        Models.Enums.WorkspaceHistoryAction.ModeChange);
                    if (string.IsNullOrEmpty(username)) username = "System";
                    _loggingService.CreateLog("Bulk Process", "Change to AutoStop", ws.WorkSpId, ws.Username, username,
                        Models.Enums.LoggingSeverity.Info,
                        "AmazonWorkspaceLifecycleService", "AutoStop");
                }
            }
        }
        catch (Exception r)
        {
            _loggingService.CreateErrorLog(r.Message,"AmazonWorkspaceLifecycleService","AutoStop",Models.Enums.LoggingSeverity.Critical,r);
            _amazonCoreService.WriteToFile($"Error Changing Mode to AutoStop {id} {r.Message} {DateTime.Now}");
        }
    }

  
    /// <summary>
    /// Reboots a WorkSpace by stop and start so that it comes back on new hardware, using the
    /// caller's context. An AlwaysOn WorkSpace is first switched to AutoStop, since AWS stops only
    /// AutoStop WorkSpaces. The stop, start and switch back run as Hangfire jobs 3, 8 and 15
    /// minutes after scheduling. Other WorkSpaces are stopped now and started 5 minutes later. Any
    /// exception returns "Bad Request" without logging.
    /// </summary>
    public async Task<string> BootMove(int id, WsmContext db)
    {
        try
        {
            var ws = await db.DirectoryWorkspaces.FindAsync(id);
            if (ws == null) return "Unable to find WorkSpace";
            if (ws.RunningMode == "ALWAYS_ON")
            {
                // ChangeToAutoStop catches and logs its own errors, so the jobs below are
                // scheduled whether or not the mode change went through.
                await ChangeToAutoStop(id);
                // All three delays count from this moment, not from the end of the previous job,
                // which leaves about five minutes between stop and start and seven between start
                // and the switch back.
                BackgroundJob.Schedule(() => StopWorkspace(id), TimeSpan.FromMinutes(3));
                BackgroundJob.Schedule(() => StartWorkspace(id), TimeSpan.FromMinutes(8));
                BackgroundJob.Schedule(() => ChangeToAlwaysOn(id), TimeSpan.FromMinutes(15));
            }
            else
            {
                // This path uses the two-argument StopWorkspace with the caller's context and runs
                // it inline; only the start is deferred.
                await StopWorkspace(id, db);
                BackgroundJob.Schedule(() => StartWorkspace(id), TimeSpan.FromMinutes(5));
            }

            // Marks the row "BootMove" and saves it on the caller's context only after the jobs
            // are queued; a failure before this point leaves the state unchanged.
            ws.ConnectionState = "BootMove";
            await db.SaveChangesAsync();
            return "OK";
        }
        catch
        {
            return "Bad Request";
        }
    }

    /// <summary>
    /// Works like BootMove but opens its own context and logs failures with the WorkSpace id and
    /// user. The samaccount value reaches StartWorkspace only on the non-AlwaysOn path; the
    /// AlwaysOn path schedules the one-argument start.
    /// </summary>
    public async Task<string> BootMoveWorkspace(int id, string samaccount)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);
        // An unknown id returns "Bad Request" before any AWS call or job is scheduled.
        if (workspace == null) return "Bad Request";
        try
        {
            if (workspace.RunningMode == "ALWAYS_ON")
            {
                await ChangeToAutoStop(id);
                BackgroundJob.Schedule(() => StopWorkspace(id),
                    TimeSpan.FromMinutes(3));
                BackgroundJob.Schedule(() => StartWorkspace(id), TimeSpan.FromMinutes(8));
                BackgroundJob.Schedule(() => ChangeToAlwaysOn(id), TimeSpan.FromMinutes(15));
            }
            else
            {
                // Awaited inline, so the delay before the start counts from the end of this stop
                // call.
                await StopWorkspace(id);
                BackgroundJob.Schedule(() => StartWorkspace(id, samaccount), TimeSpan.FromMinutes(5));
            }

            workspace.ConnectionState = "BootMove";
            await db.SaveChangesAsync();

            return "OK";
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog($"Boot Move failed for WorkSpace ({workspace.WorkSpId} - {workspace.Username}): {e.Message}","AmazonWorkspaceLifecycleService","BootMoveWorkspace",Models.Enums.LoggingSeverity.Error,e);
            return "Bad Request";
        }
    }
   

    /// <summary>
    /// Pushes the global auto-stop timeout to one WorkSpace, only when GlobalAST is on and
    /// ASTimeout is not zero. Only the timeout is sent, so the running mode is left as it is.
    /// Secondary WorkSpaces and unknown ids are skipped, and AWS errors are logged here without
    /// stopping the caller.
    /// </summary>
    public async Task ChangeAutoStopTime(int id, WsmContext db)
    {
        try
        {
            var configuration = db.PortalConfiguration.FirstOrDefault();
            if (configuration.GlobalAST && configuration.ASTimeout != 0)
            {
                var ws = await db.DirectoryWorkspaces.FindAsync(id);
                if (ws != null && !ws.SecondaryWorkSpace)
                {
                    var wsClient = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
                    var properties = new WorkspaceProperties { RunningModeAutoStopTimeoutInMinutes = configuration.ASTimeout };
                    var request = new ModifyWorkspacePropertiesRequest
                    { WorkspaceProperties = properties, WorkspaceId = ws.WorkSpId };

                    try
                    {
                        var response = await wsClient.ModifyWorkspacePropertiesAsync(request);
                    }
                    catch (Exception rex)
                    {
                        // Catching the AWS call's error here keeps it from reaching the outer
                        // catch, which would look the WorkSpace up again.
                        _loggingService.CreateErrorLog(rex.Message, "AmazonWorkspaceService", "ChangeAutoStopTime",
                            Models.Enums.LoggingSeverity.Error, rex);
                    }
                }
            }
        }
        catch (Exception exc)
        {
            var ws = await db.DirectoryWorkspaces.FindAsync(id);
            _loggingService.CreateErrorLog(exc.Message + " - " + ws.WorkSpId, "AmazonWorkspaceService",
                "ChangeAutoStopTime", Models.Enums.LoggingSeverity.Error, exc);
        }
    }

   

    /// <summary>
    /// Sets ALWAYS_ON with retries. A 200 response writes a history entry, asks the core service
    /// for a new jitter value and returns. A non-200 response or an exception whose message
    /// contains "Rate exceeded" waits GetSleep(Retries, account, region) and tries again. Any other
    /// exception is logged as critical and ends the method. With MaxRetries 3, three failed
    /// attempts end the loop with no log.
    /// </summary>
    public async Task ChangeToAlwaysOn(int id)
    {
        try
        {
            await using (var db = await _contextFactory.CreateDbContextAsync())
            {
                var workspace = db.DirectoryWorkspaces.Find(id);
                if (workspace != null)
                {
                    var wsClient = await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account,
                        workspace.Region);
                    var properties = new WorkspaceProperties { RunningMode = RunningMode.ALWAYS_ON };
                    var request = new ModifyWorkspacePropertiesRequest
                    { WorkspaceProperties = properties, WorkspaceId = workspace.WorkSpId };

                    // Counts attempts from 1; the same number goes into GetSleep, so each wait can
                    // grow with the attempt number.
                    var Retries = 1;

                    while (Retries <= MaxRetries)
                        try
                        {
                            var response = await wsClient.ModifyWorkspacePropertiesAsync(request);
                            if (response.HttpStatusCode == HttpStatusCode.OK)
                            {
                                _reportService.LogCreation(workspace.WorkSpId, workspace.Username,
                                    Models.Enums.WorkspaceHistoryAction.ModeChange);
                                _amazonCoreService.GetNewJitterValue();
                                return;
                            }

                                // Thread.Sleep blocks the worker thread for the whole wait, while
                                // ChangeToAutoStop waits with Task.Delay.
                                Thread.Sleep(_amazonCoreService.GetSleep(Retries, workspace.Account, workspace.Region));
                                Retries++;
                        }
                        catch (Exception aex)
                        {
                            // Throttling is recognised only by this substring in the exception
                            // message; any other text counts as a hard failure.
                            if (aex.Message.Contains("Rate exceeded"))
                            {
                                Thread.Sleep(_amazonCoreService.GetSleep(Retries, workspace.Account, workspace.Region));
                                Retries++;
                            }
                            else
                            {
                                _loggingService.CreateErrorLog(aex.Message, "AmazonWorkspaceLifecycleService",
                                    "ChangeToAlwaysOn", Models.Enums.LoggingSeverity.Critical, aex);
                                _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 4726 " +
                                                               aex.Message + " " + DateTime.Now);
                                return;
                            }
                        }
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceLifecycleService", "ChangeToAlwaysOn",
                Models.Enums.LoggingSeverity.Critical, ex);
        }
    }

    /// <summary>
    /// Sets AUTO_STOP with the same retry rules as ChangeToAlwaysOn and waits with Task.Delay. When
    /// GlobalAST is on and ASTimeout is not zero, the timeout is sent in the same request. A
    /// missing configuration row throws at the settings check and is logged by the outer catch.
    /// </summary>
    public async Task ChangeToAutoStop(int id)
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var settings = db.PortalConfiguration.FirstOrDefault();

            var ws = db.DirectoryWorkspaces.Find(id);
            if (ws != null)
            {
                var wsClient = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
                var properties = new WorkspaceProperties { RunningMode = RunningMode.AUTO_STOP };
                // ASTimeout of 0 means no timeout is sent, and AWS keeps the WorkSpace's current
                // value.
                if (settings.GlobalAST && settings.ASTimeout != 0)
                    properties.RunningModeAutoStopTimeoutInMinutes = settings.ASTimeout;

                var request = new ModifyWorkspacePropertiesRequest
                { WorkspaceProperties = properties, WorkspaceId = ws.WorkSpId };
                var Retries = 1;

                while (Retries <= MaxRetries)
                    try
                    {
                        var response = await wsClient.ModifyWorkspacePropertiesAsync(request);
                        if (response.HttpStatusCode == HttpStatusCode.OK)
                        {
                            _reportService.LogCreation(ws.WorkSpId, ws.Username,
                                Models.Enums.WorkspaceHistoryAction.ModeChange);
                            _amazonCoreService.GetNewJitterValue();
                            return;
                        }

                        await Task.Delay(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                            Retries += 1;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("Rate exceeded"))
                        {
                            await Task.Delay(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                            Retries += 1;
                        }
                        else
                        {
                            // Errors other than throttling are written only to the file log, not
                            // to the logging service.
                            _amazonCoreService.WriteToFile("AWS API Not accepting requests AmazonServices 5197 " +
                                                           ex.Message + " " + DateTime.Now);
                            return;
                        }
                    }
            }
        }
        catch (Exception r)
        {
            _loggingService.CreateErrorLog(r.Message, "AmazonWorkspaceService", "ChangeToAutoStop",
                Models.Enums.LoggingSeverity.Error, r);
        }
    }

    /// <summary>
    /// Flips the WorkSpace between the two streaming protocols with one AWS call: a stored Protocol
    /// of "WSP" requests PCOIP, and any other value, null included, requests WSP. The stored
    /// Protocol field is not changed here, so the row keeps the old value.
    /// </summary>
    public async Task ChangeWorkSpaceProtocol(int id, string username = "")
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        try
        {
            var ws = db.DirectoryWorkspaces.Find(id);
            if (ws != null)
            {
                var wsClient =
                    await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);

                var protocols = new List<string>();
                if (ws.Protocol == "WSP") protocols.Add("PCOIP");
                else protocols.Add("WSP");

                var properties = new WorkspaceProperties { Protocols = protocols };
                var request = new ModifyWorkspacePropertiesRequest
                { WorkspaceProperties = properties, WorkspaceId = ws.WorkSpId };


                var response = await wsClient.ModifyWorkspacePropertiesAsync(request);
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    if (string.IsNullOrEmpty(username)) username = "System";
                    _loggingService.CreateLog("Bulk Process", "Change Protocol", ws.WorkSpId, ws.Username, username,
                        Models.Enums.LoggingSeverity.Info,
                        "AmazonWorkspaceLifecycleService", "ChangeWorkSpaceProtocol");
                }
            }
        }
        catch (Exception r)
        {
            _loggingService.CreateErrorLog($"Error changing protocol for WorkSpace ({id}): {r.Message}",
                "AmazonWorkspaceLifecycleService", "ChangeWorkSpaceProtocol",Models.Enums.LoggingSeverity.Error,r);
            _amazonCoreService.WriteToFile("Error Changing Porotocol " + id + " " + r.Message + " " + DateTime.Now);
        }
    }


    /// <summary>
    /// Changes the compute type after checks that return a message instead of throwing. It needs a
    /// database row and a live WorkSpace from DescribeWorkspaces that is AVAILABLE or STOPPED. It
    /// must also be at least six hours past CreateDate. On a 200 response it updates the row and
    /// returns "Success"; any other status returns an error text.
    /// </summary>
    public async Task<string> ChangeWorkSpaceType(int workspaceid, string type, string username = "")
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var ws = db.DirectoryWorkspaces.Find(workspaceid);

            if (ws == null) return "Unable to find WorkSpace";

            // Kept before the change so the success and failure log lines can show the old and new
            // compute type.
            var oldComputeType = ws.ComputeTypeName;
                
            var wsClient =
                await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
            var request = new DescribeWorkspacesRequest { WorkspaceIds = new List<string> { ws.WorkSpId } };
            var response = await wsClient.DescribeWorkspacesAsync(request);
            var workspace = response.Workspaces?.FirstOrDefault();
            if (workspace == null)
            {
                _loggingService.CreateLog("Change Compute Type", $"WorkSpace {ws.WorkSpId} not found", ws.WorkSpId, ws.Username, username, Models.Enums.LoggingSeverity.Critical, "AmazonWorkspaceLifecycleService", "ChangeWorkSpaceType");
                return $"WorkSpace {ws.WorkSpId} not found";
            }

            // Value gives the state text of the AWS constant; if State is null the chain ends in
            // "Unknown", which fails the state check below.
            var currentState = workspace.State?.Value ?? workspace.State?.ToString() ?? "Unknown";
            if (!string.Equals(currentState, "AVAILABLE", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(currentState, "STOPPED", StringComparison.OrdinalIgnoreCase))
            {
                _loggingService.CreateLog("Change Compute Type", $"WorkSpace {ws.WorkSpId} Not available or stopped (Current state: {currentState})", ws.WorkSpId, ws.Username, username, Models.Enums.LoggingSeverity.Warning, "AmazonWorkspaceLifecycleService", "ChangeWorkSpaceType");
                return $"WorkSpace {ws.WorkSpId} Not available or stopped (Current state: {currentState})";
            }

            if (ws.CreateDate != null)
            {
                const int Hours = 6;
                // CreateDate is subtracted from UtcNow, so the wait is only right if the stored
                // date is in UTC.
                var timeSince = DateTime.UtcNow - ws.CreateDate.Value;
                if (timeSince < TimeSpan.FromHours(Hours))
                {
                    // For a WorkSpace created 2.5 hours ago, timeSince is 2.5 and timeLeft is 3h
                    // 30m, so the message says to try again in about 3h 30m. Hours is the hour
                    // part, not the total, which is safe because timeLeft is under six hours.
                    var timeLeft = TimeSpan.FromHours(Hours) - timeSince;
                    _loggingService.CreateLog("Change Compute Type", $"Cannot change compute type yet because WorkSpace '{ws.WorkSpId}' was provisioned {timeSince.TotalHours:F1} hours ago. " + $"AWS requires 6 hours after creation before compute type can be changed. " + $"Try again in approximately {timeLeft.Hours}h {timeLeft.Minutes}m.", ws.WorkSpId, ws.Username, username,
                        Models.Enums.LoggingSeverity.Warning, "AmazonWorkspaceLifecycleService", "ChangeWorkSpaceType");
                    return $"Cannot change compute type yet because WorkSpace '{ws.WorkSpId}' was provisioned {timeSince.TotalHours:F1} hours ago. " + $"AWS requires 6 hours after creation before compute type can be changed. " + $"Try again in approximately {timeLeft.Hours}h {timeLeft.Minutes}m.";
                }
            }

            var properties = new WorkspaceProperties { ComputeTypeName = type };
            var request1 = new ModifyWorkspacePropertiesRequest
            { WorkspaceProperties = properties, WorkspaceId = ws.WorkSpId };

            var response1 = await wsClient.ModifyWorkspacePropertiesAsync(request1);
            if (response1.HttpStatusCode == HttpStatusCode.OK)
            {
                _reportService.LogCreation(ws.WorkSpId, ws.Username,
                    Models.Enums.WorkspaceHistoryAction.TypeChange);

                // After a successful change the monitoring counters are reset: alerts and uptime
                // go to zero, LastReboot becomes the local time now, and any pending ChangeTypeTo
                // or AutoChangePending request is cleared.
                ws.ComputeTypeName = type;
                ws.AlertCount = new int?(0);
                ws.LastReboot = new DateTime?(DateTime.Now);
                ws.Uptime = new double?(0.0);
                ws.ChangeTypeTo = null;
                ws.AlertCount = new int?(0);
                ws.AutoChangePending = false;

                db.SaveChanges();

                if (string.IsNullOrEmpty(username)) username = "System";
                _loggingService.CreateLog("Change Compute Type",
                    $"User changed WorkSpace ({ws.WorkSpId}) Compute Type from {oldComputeType} to {type}",
                    ws.WorkSpId, ws.Username, username,
                    Models.Enums.LoggingSeverity.Info,
                    "AmazonWorkspaceLifecycleService", "ChangeWorkSpaceType");
                return "Success";
            }
                
            _loggingService.CreateLog("Change Compute Type",$"Error changing compute type on WorkSpace ({ws.WorkSpId}) Compute Type from {oldComputeType} to {type}",ws.WorkSpId, ws.Username, username,Models.Enums.LoggingSeverity.Critical,"AmazonWorkspaceLifecycleService","ChangeWorkSpaceType");

            return $"Error changing compte type on WorkSpace ({ws.WorkSpId}) Compute Type from {oldComputeType} to {type}";
        }
        catch (Exception r)
        {
                // The failed request is kept by storing the requested type in ChangeTypeTo on a
                // new context, since the one from the try block has been disposed.
                // AutoChangePending is cleared, and the error is logged at Info level with the
                // System source.
                await using var db = await _contextFactory.CreateDbContextAsync();
                var ws = db.DirectoryWorkspaces.Find(workspaceid);
                ws.ChangeTypeTo = type;
                ws.AutoChangePending = false;
                db.SaveChanges();
                
                _loggingService.CreateErrorLog($"User changed WorkSpace ({workspaceid}) Compute Type from {ws.ComputeTypeName} to {type}","AmazonWorkspaceLifecycleService" ,"ChangeWorkSpaceType", Models.Enums.LoggingSeverity.Info, r, Models.Enums.LogSource.System);

            return "Error changing WorkSpace type: " + r.Message;
        }
    }
}
