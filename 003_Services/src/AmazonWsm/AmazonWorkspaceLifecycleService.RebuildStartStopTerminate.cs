/*
 * Runs WorkSpace lifecycle actions against AWS WorkSpaces (rebuild, restore, start, stop and
 * terminate) for rows in DirectoryWorkspaces. Most methods load the row by its database key from a
 * fresh context or one the caller passes in, get a client for that row's account and region from
 * the client factory, send a one-item request, and record the outcome through the logging service,
 * the report history or a file written by the core service. Rebuilds on AD-integrated accounts and
 * scheduled terminations add PortalTask rows for a later job to process. Most failures are caught
 * and returned as strings such as the HttpStatusCode name ("OK"), "Bad Request" or a coded
 * message, so callers have to compare text.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Enums;
using Models.Requests;
using Services.AmazonWsm;
using Services.AmazonWsm.Facades;
using System.Collections.Generic;
using System.Linq;
using FailedWorkspaceChangeRequest = Amazon.WorkSpaces.Model.FailedWorkspaceChangeRequest;
using RebuildRequest = Amazon.WorkSpaces.Model.RebuildRequest;
using RebuildWorkspacesRequest = Amazon.WorkSpaces.Model.RebuildWorkspacesRequest;
using StartRequest = Amazon.WorkSpaces.Model.StartRequest;
using StartWorkspacesRequest = Amazon.WorkSpaces.Model.StartWorkspacesRequest;
using StopRequest = Amazon.WorkSpaces.Model.StopRequest;
using StopWorkspacesRequest = Amazon.WorkSpaces.Model.StopWorkspacesRequest;
using Tag = Amazon.WorkSpaces.Model.Tag;

namespace Services.AmazonWsm;

public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
{
        public async Task<string> RebuildWorkspace(int id)
        {
            // The actor name falls back to "System" when there is no current HTTP context or the
            // identity has no name. It is only used as the "performed by" value in log entries.
            var username = _httpContextAccessor.HttpContext?.User.Identity?.Name ?? "System";
            using var db = _contextFactory.CreateDbContext();
            // WorkspaceTags is included because the NoRebuild check below reads the tags stored in
            // the database, not the tags in AWS.
            var workspace = db.DirectoryWorkspaces
                .Include(x => x.WorkspaceTags)
                .FirstOrDefault(x => x.DirectoryWorkspaceId == id);
            // These lookups sit outside the try block, so an exception thrown while creating the
            // context or running the query reaches the caller. Only a missing row is turned into
            // "Bad Request" here.
            if (workspace == null)
            {
                return "Bad Request";
            }

        try
        {
            // The match is exact and case-sensitive on TagName, and the check has no override.
            // ScheduleRebuildWorkspace instead asks AWS for the tags, trims and ignores case, and
            // can be overridden.
            if (workspace.WorkspaceTags.Any(x => x.TagName == "NoRebuild"))
            {
                _loggingService.CreateLog("Rebuild WorkSpace Skipped",
                    "Rebuild WorkSpace (" + workspace.WorkSpId + ") skipped because NoRebuild tag found",
                    workspace.WorkSpId, workspace.Username, username, LoggingSeverity.Notice,
                    "AmazonWorkspaceLifecycleService", "RebuildWorkspace");
                return "Bad Request";
            }

            // A client is requested for each call, keyed by the workspace's account and region.
            // The rebuild is sent as a batch request that holds a single entry.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);
            var deReq = new RebuildRequest
            {
                WorkspaceId = workspace.WorkSpId
            };
            var deRequests = new List<RebuildRequest> { deReq };
            var request = new RebuildWorkspacesRequest
            {
                RebuildWorkspaceRequests = deRequests
            };
            var rResult = await client.RebuildWorkspacesAsync(request);
            // Only the HTTP status is checked here. History, the notice log and the
            // computer-object task are written only for 200 OK, and any other status name goes
            // back to the caller as text.
            if (rResult.HttpStatusCode == HttpStatusCode.OK)
            {
                _reportService.LogCreation(workspace.WorkSpId, workspace.Username, WorkspaceHistoryAction.Rebuilding);
                _loggingService.CreateLog("Rebuild WorkSpace",
                    "User requested a Rebuild WorkSpace (" + workspace.WorkSpId + ")", workspace.WorkSpId,
                    workspace.Username, username, LoggingSeverity.Notice, "AmazonWorkspaceLifecycleService",
                    "RebuildWorkspace");

                // The account row is looked up by the workspace's Account. For an AD-integrated
                // account, a step 100 task marked DeleteComputerObject is queued with the old
                // computer name, so a later job can remove the stale directory object.
                if ((await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == workspace.Account)).ADIntegrated)
                {
                    var task = new PortalTask
                    {
                        Step = 100,
                        message = "Delete Computer Object for Rebuild",
                        originalcomputername = workspace.ComputerName,
                        Account = workspace.Account,
                        DirectoryId = workspace.DirectoryId,
                        workspaceid = workspace.WorkSpId,
                        DeleteComputerObject = true
                    };

                    await db.PortalTasks.AddAsync(task);
                    // The task is persisted right away with its own save. By this point AWS has
                    // already accepted the rebuild, so an error here is still reported to the
                    // caller as "Bad Request" by the catch below.
                    await db.SaveChangesAsync();
                }
            }

            // Returns the enum name of the status, for example "OK" for HttpStatusCode.OK.
            return rResult.HttpStatusCode.ToString();
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog($"Restore WorkSpace Failed ({workspace.WorkSpId} - {workspace.Username}): {e.Message}",
                "AmazonWorkspaceLifecycleService", "RebuildWorkspace", LoggingSeverity.Error, e);
            return "Bad Request";
        }
    }

    /// <summary>
    ///     Send a restore request to AWS then log
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> RestoreWorkspace(int id)
        {
        var username = _httpContextAccessor.HttpContext?.User.Identity?.Name ?? "System";
        using var db = _contextFactory.CreateDbContext();
        // Tags are not loaded here because restore applies no NoRebuild check.
        var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);
        if (workspace == null)
        {
            return "Bad Request";
        }

        try
        {
            var client = await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);
            var requests = new RestoreWorkspaceRequest
            {
                WorkspaceId = workspace.WorkSpId
            };

            // Restore uses the single-workspace API call rather than a batch request.
            var result = await client.RestoreWorkspaceAsync(requests);
            // As with rebuild, the history entry and the log are written only for a 200 OK
            // response. The status name is returned in every case.
            if (result.HttpStatusCode == HttpStatusCode.OK)
            {
                _reportService.LogCreation(workspace.WorkSpId, workspace.Username, WorkspaceHistoryAction.Restoring);
                _loggingService.CreateLog("Restore WorkSpace",
                    "A user has triggered a WorkSpace restore (" + workspace.WorkSpId + ")", workspace.WorkSpId,
                    workspace.Username, username, LoggingSeverity.Info, "AmazonWorkspaceLifecycleService",
                    "RestoreWorkspace");
            }
            return result.HttpStatusCode.ToString();
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Restore WorkSpace failed ({workspace.WorkSpId} - {workspace.Username}): {ex.Message}", "AmazonWorkspaceLifecycleService", "RestoreWorkspace", LoggingSeverity.Error, ex);
            // Any failure from the client factory or the AWS call ends up here, is logged with its
            // exception and returns "Bad Request".
            return "Bad Request";
        }
    }

    /// <summary>
    ///     Used by the Bulk job to schedule a rebuild
    /// </summary>
    /// <param name="id"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    public async Task ScheduleRebuildWorkspace(int id, string username, bool overrideNoRebuild)
    {
        // Returns no result. Every outcome, including not-found, skipped, AWS-side failure and
        // exceptions, is written to the file or the logging service instead of being reported to
        // the caller.
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var workSpace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);
                if (workSpace is null)
                {
                    _amazonCoreService.WriteToFile(
                        $"Unable to rebuild WorkSpace. DirectoryWorkspaceId {id} was not found. {DateTime.Now}");
                    return;
                }

                var client = await _amazonClientFactory.CreateWorkSpacesClient(workSpace.Account, workSpace.Region);
                // Tags are read live from AWS for this workspace's ID, so the decision follows the
                // current AWS tags and not the database copy.
                var tagsResponse = await client.DescribeTagsAsync(new DescribeTagsRequest
                {
                    ResourceId = workSpace.WorkSpId
                });

                // A null TagList gives null, and null == true is false, so no tags means no
                // NoRebuild tag. A key of " norebuild " matches because it is trimmed and compared
                // ignoring case.
                var hasNoRebuildTag = tagsResponse.TagList?.Any(tag =>
                    string.Equals(tag.Key?.Trim(), "NoRebuild", StringComparison.OrdinalIgnoreCase)) == true;

                // A NoRebuild tag only blocks the rebuild when overrideNoRebuild is false. With
                // the override set, the rebuild goes ahead despite the tag.
                if (hasNoRebuildTag && !overrideNoRebuild)
                {
                    _loggingService.CreateLog("Rebuild WorkSpace", "Skip rebuild: NoRebuild tag found in AWS",
                        workSpace.WorkSpId, workSpace.Username, username, LoggingSeverity.Info,
                        "AmazonWorkspaceLifecycleService", "ScheduleRebuildWorkSpace");
                    return;
                }

                var request = new RebuildWorkspacesRequest
                {
                    RebuildWorkspaceRequests = new List<RebuildRequest>
                    {
                        new()
                        {
                            WorkspaceId = workSpace.WorkSpId
                        }
                    }
                };

                var rResult = await client.RebuildWorkspacesAsync(request);
                // The status code is not used here. The result is judged by FailedRequests, and
                // any entry there is written to the file. The method then returns before logging,
                // history or task creation.
                if (rResult.FailedRequests?.Any() == true)
                {
                    foreach (var failed in rResult.FailedRequests)
                    {
                        _amazonCoreService.WriteToFile(
                            $"Rebuild request failed for WorkSpace {failed.WorkspaceId}. " +
                            $"Error: {failed.ErrorCode} - {failed.ErrorMessage}. {DateTime.Now}");
                    }

                    return;
                }

                _loggingService.CreateLog("Bulk Process", "Rebuild WorkSpace request accepted by AWS",
                    workSpace.WorkSpId, workSpace.Username, username, LoggingSeverity.Info,
                    "AmazonWorkspaceLifecycleService", "ScheduleRebuildWorkSpace");

                // The history entry records "Scheduled" in place of the workspace's user, unlike
                // the interactive rebuild, which passes workspace.Username.
                _reportService.LogCreation(workSpace.WorkSpId, "Scheduled", WorkspaceHistoryAction.Rebuilding);

                // The account is looked up only after AWS has accepted the rebuild. If it is
                // missing, the rebuild still stands, but no computer-object task is created and
                // that gap is written to the file.
                var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == workSpace.Account);
                if (account is null)
                {
                    _amazonCoreService.WriteToFile(
                        $"Rebuild request accepted for WorkSpace {workSpace.WorkSpId}, " +
                        $"but AWS account {workSpace.Account} was not found. " +
                        $"Computer object deletion task was not created. {DateTime.Now}");
                    return;
                }

                // This builds the same step 100 DeleteComputerObject task that RebuildWorkspace
                // creates. It is added synchronously and then saved.
                if (account.ADIntegrated)
                {
                    var task = new PortalTask
                    {
                        Step = 100,
                        message = "Delete Computer Object for Rebuild",
                        originalcomputername = workSpace.ComputerName,
                        Account = workSpace.Account,
                        DirectoryId = workSpace.DirectoryId,
                        workspaceid = workSpace.WorkSpId,
                        DeleteComputerObject = true
                    };

                    db.PortalTasks.Add(task);
                    await db.SaveChangesAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // The exception's full ToString, including its stack trace, goes to the file. Nothing
            // is rethrown.
            _amazonCoreService.WriteToFile(
                $"Error processing rebuild for DirectoryWorkspaceId {id}: {ex}. {DateTime.Now}");
        }
    }

    /// <summary>
    ///     Create an Portal task for Terminate
    /// </summary>
    /// <param name="id"></param>
    /// <param name="username"></param>
    /// <param name="terminateDate"></param>
    /// <returns></returns>
    public async Task ScheduleTerminate(int id, string username, DateTime terminateDate)
    {
        // Sends nothing to AWS. It only queues a task for a later job, which carries the requested
        // date in ActionDateTime.
        using (var db = _contextFactory.CreateDbContext())
        {
            try
            {
                var ws = await db.DirectoryWorkspaces.FindAsync(id);
                // If no row has this key, the method returns without a log entry or file entry.
                if (ws is not null)
                {
                    // A step 601 task is created. Unlike the rebuild tasks, it sets
                    // WorkSpaceDirectoryId and UserName, which is what lets TerminateWorkspace
                    // find and remove it later.
                    var task = new PortalTask
                    {
                        Account = ws.Account,
                        ActionDateTime = terminateDate,
                        DeleteComputerObject = true,
                        UpdateTime = DateTime.Now,
                        originalcomputername = ws.ComputerName,
                        DirectoryId = ws.DirectoryId,
                        Initiator = username,
                        message = "Termination Scheduled",
                        Step = 601,
                        workspaceid = ws.WorkSpId,
                        WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                        UserName = ws.Username
                    };
                    db.PortalTasks.Add(task);
                    // The log entry is written only after this synchronous save succeeds. If the
                    // save fails, only the file entry from the catch is written.
                    db.SaveChanges();
                    _loggingService.CreateLog("Termination Scheduled",
                        "WorkSpace termination scheduled (" + ws.WorkSpId + ")", ws.WorkSpId, ws.Username, username,
                        LoggingSeverity.Info, "AmazonWorkspaceLifecycleService", "ScheduleTerminate");
                }
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile("AS886 Error scheduling termination " + e.Message + DateTime.Now);
            }
        }
    }

    /// <summary>
    /// Hands the request to the communication service and awaits it. The db argument is not used,
    /// and there is no catch, so any error reaches the caller.
    /// </summary>
    public async Task SendRebuildScheduled(WsmContext db, TemplatedCommunicationRequest request)
    {
        await _communicationService.SendTemplatedCommunication( request);
    }

    /// <summary>
    ///     Called from Step 100 job to restart a WorkSpace after raming override
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> StartWorkspace(int id, string username)
    {
        // wsname stays empty until the row is found, so error lines written before that point show
        // an empty WorkSpace ID.
        var wsname = "";
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);

                if (workspace == null)
                {
                    _amazonCoreService.WriteToFile("AS5725 Error Starting WorkSpace " + id + " " + wsname + " " +
                                                   DateTime.Now);
                    return "Bad Request";
                }

                wsname = workspace.WorkSpId;
                // The inner catch hides every error from the client or the AWS call and returns
                // "Bad Request" without logging it. The outer catch only sees failures from
                // creating the context or querying.
                try
                {
                    var client = await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);
                    var request = new StartRequest
                    {
                        WorkspaceId = workspace.WorkSpId
                    };

                    var requests = new List<StartRequest> { request };
                    var startWorkspacesRequest = new StartWorkspacesRequest
                    {
                        StartWorkspaceRequests = requests
                    };

                    var response = await client.StartWorkspacesAsync(startWorkspacesRequest);
                    // The start is logged with the caller's username whatever status AWS returns.
                    // The status name is then returned.
                    _loggingService.CreateLog("Bulk Process", "Start WorkSpace", workspace.WorkSpId, workspace.Username,
                        username, LoggingSeverity.Info, "AmazonWorkspaceLifecycleService", "StartWorkSpace");

                    return response.HttpStatusCode.ToString();
                }
                catch
                {
                    return "Bad Request";
                }
            }
        }
        catch (Exception ex)
        {
            // The two file messages are told apart by the exception's message text, so a
            // null-reference error is logged without its message.
            if (ex.Message.Contains("Object reference not set"))
            {
                _amazonCoreService.WriteToFile("AS 5975 Error Starting WorkSpace " + id + " " + wsname + " " +
                                               DateTime.Now);
            }
            else
            {
                _amazonCoreService.WriteToFile("AS 5070Error Starting WorkSpace " + id + " " + wsname + " " +
                                               ex.Message + " " + DateTime.Now);
            }

            return "Bad Request";
        }
    }

    /// <summary>
    ///     Called from Step 100 job to restart a WorkSpace after raming override
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> StartWorkspace(int id)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Creates and disposes its own context around the overload that takes a context.
            return await StartWorkspace(id, db);
        }
    }

    /// <summary>
    ///     Called from Step 100 job to restart a WorkSpace after raming override
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> StartWorkspace(int id, WsmContext db)
    {
        // Uses the caller's context and does not dispose it. The caller owns its lifetime.
        var wsname = "";
        try
        {
            var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);

            if (workspace == null)
            {
                _amazonCoreService.WriteToFile("AS5725 Error Starting WorkSpace " + id + " " + wsname + " " +
                                               DateTime.Now);
                return "Bad Request";
            }

            wsname = workspace.WorkSpId;
            var _ = System.Security.Principal.WindowsIdentity.GetCurrent();
            try
            {
                var client = await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);
                var request = new StartRequest
                {
                    WorkspaceId = workspace.WorkSpId
                };

                var requests = new List<StartRequest> { request };
                var startWorkspacesRequest = new StartWorkspacesRequest
                {
                    StartWorkspaceRequests = requests
                };

                // The AWS call's result is logged with "System" as the actor, whatever status
                // comes back, and the status name is returned.
                var response = await client.StartWorkspacesAsync(startWorkspacesRequest);
                var username = "System";
                _loggingService.CreateLog("Bulk Process", "Start WorkSpace", workspace.WorkSpId, workspace.Username,
                    username, LoggingSeverity.Info, "AmazonWorkspaceLifecycleService", "StartWorkSpace");
                return response.HttpStatusCode.ToString();
            }
            catch (Exception ex)
            {
                // An error from the client or the AWS call is logged and then falls through to the
                // coded message below, instead of returning "Bad Request".
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceService",
                    "StartWorkspace", LoggingSeverity.Error, ex);
            }

            return "AS 5967 AWS API not accepting request";
        }
        catch (Exception ex)
        {
            if (ex.Message.Contains("Object reference not set"))
            {
                _amazonCoreService.WriteToFile("AS 5975 Error Starting WorkSpace " + id + " " + wsname + " " +
                                               DateTime.Now);
            }
            else
            {
                _amazonCoreService.WriteToFile("AS 5070Error Starting WorkSpace " + id + " " + wsname + " " +
                                               ex.Message + " " + DateTime.Now);
            }

            return "Bad Request";
        }
    }

    /// <summary>
    ///     Method to start a WorkSpace in order to reboot it.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> StartWorkspaceForReboot(int id)
        {
        var wsname = "";
        // IsNullOrWhiteSpace means an empty or blank identity name also becomes "System", which is
        // broader than the null-only fallback in RebuildWorkspace.
        var username = string.IsNullOrWhiteSpace(_httpContextAccessor.HttpContext?.User?.Identity?.Name)
            ? "System"
            : _httpContextAccessor.HttpContext.User.Identity.Name;
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);
                if (workspace is null)
                {
                    return "Bad Request";
                }

                wsname = workspace.WorkSpId;
                var Retries = 1;
                // Attempts run while the counter is no more than MaxRetries. If MaxRetries is 3
                // and every attempt is throttled, attempts 1, 2 and 3 each wait and add one, the
                // counter reaches 4, and the loop exits to the coded message below.
                while (Retries <= MaxRetries)
                {
                    try
                    {
                        var client =
                            await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);
                        var request = new StartRequest
                        {
                            WorkspaceId = workspace.WorkSpId
                        };

                        var requests = new List<StartRequest> { request };
                        var startWorkspacesRequest = new StartWorkspacesRequest
                        {
                            StartWorkspaceRequests = requests
                        };

                        // A new client and a new request are built on each attempt. The first
                        // attempt that does not throw returns the status name straight away.
                        var response = await client.StartWorkspacesAsync(startWorkspacesRequest);
                        var owner = username;
                        var performedBy = string.IsNullOrEmpty(owner) ? "System" : owner;
                        _loggingService.CreateLog("Bulk Process", "Start WorkSpace to Reboot",
                            workspace.WorkSpId, workspace.Username, performedBy, LoggingSeverity.Info,
                            "AmazonWorkspaceLifecycleService", "StartWorkSpaceForReboot");
                        _amazonCoreService.WriteToFile("Start WorkSpace to Reboot " + workspace.WorkSpId + " " +
                                                       DateTime.Now);

                        // After a successful call, the core service is asked for a new jitter
                        // value. It is not read here.
                        _amazonCoreService.GetNewJitterValue();
                        Retries = 10; //successfully completed
                        return response.HttpStatusCode.ToString();
                    }
                    catch (Exception ex)
                    {
                        // Only an exception whose message contains "Rate exceeded" is retried. The
                        // delay comes from the core service, based on the attempt number, the
                        // account and the region.
                        if (ex.Message.Contains("Rate exceeded"))
                        {
                            await Task.Delay(_amazonCoreService.GetSleep(Retries, workspace.Account,
                                workspace.Region));
                            Retries = Retries + 1;
                        }
                        else
                        {
                            // Any other error is written to the file and ends the loop, so it
                            // returns the same coded message as running out of retries.
                            _amazonCoreService.WriteToFile("AS 5966AWS API Not accepting requests " + ex.Message +
                                                           " " + DateTime.Now);
                            break; //out of while loop
                        }
                    }
                }

                // Reached only when retries run out or a non-throttling error breaks the loop. A
                // success returns from inside the loop.
                return "AS 5888 AWS API not accepting request";
            }
        }
        catch (Exception ex)
        {
            // Covers failures outside the retry loop, such as creating the context or querying the
            // row. The message text decides which file message is written.
            if (ex.Message.Contains("Object reference not set"))
            {
                _amazonCoreService.WriteToFile("AS 5896 Error Starting WorkSpace " + id + " " + wsname + " " +
                                               DateTime.Now);
            }
            else
            {
                _amazonCoreService.WriteToFile("AS 5900 Error Starting WorkSpace " + id + " " + wsname + " " +
                                               ex.Message + " " + DateTime.Now);
            }

            return "Bad Request";
        }
    }

    /// <summary>
    ///     Called from step 50 job to stop a WorkSpace after updating firewall rules
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> StopWorkspace(int id)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Opens its own context for the call and disposes it once the overload that takes a
            // context returns.
            return await StopWorkspace(id, db);
        }
    }

    /// <summary>
    ///     Called from step 50 job to stop a WorkSpace after updating firewall rules
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<string> StopWorkspace(int id, WsmContext db)
    {
        try
        {
            // FindAsync looks the row up by primary key and may return an already tracked entity
            // from the caller's context without a database query.
            var ws = await db.DirectoryWorkspaces.FindAsync(id);

            if (ws is null)
            {
                return "Bad Request";
            }

            try
            {
                var client = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
                var request = new StopRequest
                {
                    WorkspaceId = ws.WorkSpId
                };

                var requests = new List<StopRequest> { request };
                var stopWorkspacesRequest = new StopWorkspacesRequest
                {
                    StopWorkspaceRequests = requests
                };

                // The stop is logged as "System" whatever status AWS returns, and the status name
                // is returned.
                var response = await client.StopWorkspacesAsync(stopWorkspacesRequest);
                var username = "System";
                _loggingService.CreateLog("Bulk Process", "Stop WorkSpace", ws.WorkSpId, ws.Username,
                    username, LoggingSeverity.Info, "AmazonWorkspaceLifecycleService", "StopWorkspace");

                return response.HttpStatusCode.ToString();
            }
            catch (Exception ex)
            {
                // An error from the client or the AWS call is logged and falls through to the
                // coded message, while a failed lookup reaches the outer catch and returns "Bad
                // Request".
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceService",
                    "StopWorkspace", LoggingSeverity.Error, ex);
            }

            return "AS 6042 AWS API not accepting request";
        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("AS 6648 Error Stopping WorkSpace " + id + " " + ex.Message + " " +
                                           DateTime.Now);
            return "Bad Request";
        }
    }

    /// <summary>
    ///     Terminate WorkSpace
    /// </summary>
    /// <param name="id"></param>
    /// <param name="username"></param>
    /// <returns></returns>
    public async Task<string> TerminateWorkspace(int id, string username)
    {
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // The first PortalConfiguration and CustomSettings rows are read as the settings
                // for this termination and passed to the terminator.
                var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
                var customSettings = await db.CustomSettings.FirstOrDefaultAsync();
                var workspace = await db.DirectoryWorkspaces.FindAsync(id);
                // The terminator is built before the null check. Building it is its only use for a
                // missing row, and the method then returns "WorkSpace Not Found" without trying to
                // terminate.
                var terminator = new WorkSpaceTerminator(db,
                    configuration, customSettings, workspace, _reportService,
                    username, _loggingService, _amazonClientFactory, _amazonCoreService, _graphGroupService, _intuneDeviceService);
                if (workspace == null)
                {
                    return "WorkSpace Not Found";
                }

                // When both litigation-hold settings are on, the hold is checked live through the
                // validation service for the workspace's user. A positive result stops the
                // termination and is logged.
                if (customSettings.EnableLitigationHold && customSettings.EnableLitigationHoldDailyCheck)
                {
                    var litigationCheck = await _amazonValidationService.CheckForLitigationHold(workspace.Username);
                    if (litigationCheck)
                    {
                        _loggingService.CreateLog("Litigation Hold Live Check", "Litigation Hold prevented Terminations",
                            workspace.WorkSpId, workspace.Username, username, LoggingSeverity.Info,
                            "AmazonWorkspaceLifecycleService", "TerminateWorkspace");
                        return "Litigation Hold prevented terminations";
                    }
                }
                else if (customSettings.EnableLitigationHold && !customSettings.EnableLitigationHoldDailyCheck &&
                         workspace.LitigationHold)
                {
                    _loggingService.CreateLog("Litigation Hold Check", "Litigation Hold prevented Terminations",
                        workspace.WorkSpId, workspace.Username, username, LoggingSeverity.Info,
                        "AmazonWorkspaceLifecycleService", "TerminateWorkspace");
                    return "Litigation Hold prevented terminations";
                }

                //remove any existing workspace tasks
                var tasks = await db.PortalTasks.Where(x => x.WorkSpaceDirectoryId == id).ToListAsync();
                // The removal matches on WorkSpaceDirectoryId, so queued tasks such as the step
                // 601 one from ScheduleTerminate are deleted before the termination is carried
                // out.
                if (tasks.Count > 0)
                {
                    db.PortalTasks.RemoveRange(tasks);
                    await db.SaveChangesAsync();
                }

                // The standby is terminated first, only when TerminateStandby is on, a secondary
                // ID is recorded and this row is not itself a secondary. Its result is not
                // checked, so the primary is terminated whatever the secondary's outcome.
                if (customSettings.TerminateStandby &&
                    !string.IsNullOrEmpty(workspace.SecondaryWorkSpId) && !workspace.SecondaryWorkSpace)
                {
                    await terminator.TerminateSecondary();
                }

                var result = await terminator.TerminatePrimary();
                // This log entry is written only when TerminatePrimary answers "OK"; its string is
                // passed back to the caller unchanged.
                if (result == "OK")
                    _loggingService.CreateLog("WorkSpace Terminated", "WorkSpace terminated (" + workspace.WorkSpId + ")",
                        workspace.WorkSpId, workspace.Username, username, LoggingSeverity.Info,
                        "AmazonWorkspaceLifecycleService", "TerminateWorkspace");
                return result;
            }
        }
        catch (Exception e)
        {
            // The error goes to both the logging service, at Warning severity, and the file, and
            // the caller gets "Bad Request". Any work done before the exception, such as removed
            // tasks or a terminated secondary, stays in place.
            _loggingService.CreateErrorLog(e.Message, "AmazonWorkspaceLifecycleService", "TerminateWorkspace",
                LoggingSeverity.Warning, e);
            _amazonCoreService.WriteToFile("AS5915 Error Terminating WorkSpace " + id + " " + e.Message + " " +
                                           DateTime.Now);
            return "Bad Request";
        }
    }
}
