/*
 * Creates, migrates, modifies and reboots Amazon WorkSpaces through per-account, per-region
 * clients from _amazonClientFactory, and mirrors the results into database tables using
 * short-lived contexts from _contextFactory. Creation builds one WorkspaceRequest with tags from a
 * provisioning profile and optional volume encryption. When the API accepts it, creation writes a
 * PortalTask and a PENDING DirectoryWorkspace row, filled with the user's names looked up in
 * Active Directory. Both reboot methods call the API inside a retry loop bounded by MaxRetries,
 * with back-off taken from _amazonCoreService.GetSleep. The single-workspace reboot reacts to an
 * invalid-state failure by using Hangfire scheduled jobs to start the WorkSpace and run itself
 * again later.
 */
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Hangfire.Common;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Service for WorkSpace lifecycle operations — create, reboot, and migrate.
    /// </summary>
    public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
    {
        /// <summary>
        /// Create a WorkSpace from bundle
        /// </summary>
        public async Task<string> CreateWorkspaceFromBundle(string samaccount, string createdBy, string directoryid, string bundleid, string mode, string email, bool root, bool user, int? SelectedProfile)
        {
            var username = samaccount.Substring((samaccount.LastIndexOf("\\") + 1));
            // This placeholder is replaced by the directory lookup below. Its AccountId and
            // DirectoryRegion pick the account and region for the WorkSpaces client and for the
            // rows saved after creation.
            var dirRegion = new Models.Directory();

            var tags = new List<Tag>();
            using (var _context = _contextFactory.CreateDbContext())
            {
                dirRegion = _context.Directories.FirstOrDefault(x => x.DirectoryId == directoryid);
                // Tags are gathered only when a provisioning profile was chosen; otherwise the
                // request goes out without tags.
                if (SelectedProfile.HasValue)
                {
                    var tagsAssignment = _context.AutoProvisionTags.Where(x => x.ProfileId == SelectedProfile).ToList();
                    if (tagsAssignment.Count > 0)
                    {
                        foreach (var tg in tagsAssignment)
                        {
                            var newTag = new Tag
                            {
                                Key = tg.TagName,
                                Value = tg.TagValue
                            };

                            // The "{{date}}" placeholder value becomes today's date as a long date
                            // string, so its format follows the current culture.
                            if (tg.TagValue == "{{date}}")
                            {
                                newTag.Value = DateTime.Today.ToLongDateString();
                            }

                            // The "{{DD-MMM-YYYY}}" placeholder is also replaced by
                            // ToLongDateString, so both placeholders produce the same text.
                            if (tg.TagValue == "{{DD-MMM-YYYY}}")
                            {
                                var sDate = DateTime.Today.ToLongDateString();
                                newTag.Value = sDate;
                            }
                            tags.Add(newTag);
                        }
                    }
                }
            }
            var client = await _amazonClientFactory.CreateWorkSpacesClient(dirRegion.AccountId, dirRegion.DirectoryRegion);
            var wsProps = new WorkspaceProperties { RunningMode = mode };
            var wsRequests = new List<WorkspaceRequest>();


            // The non-short-circuit OR evaluates both flags, and the encrypted branch runs if
            // either volume is to be encrypted. For example, root=false and user=true builds an
            // encrypted request whose root volume stays unencrypted.
            if (root | user)
            {
                // Starts with the AWS-managed WorkSpaces key alias. It is replaced only when
                // custom KMS keys are switched on in settings and the directory's account row
                // holds a non-empty key.
                var kmsKey = "alias/aws/workspaces";
                using (var _context = _contextFactory.CreateDbContext())
                {
                    // Only the first CustomSettings row decides whether custom keys apply.
                    var settings = _context.CustomSettings.FirstOrDefault();
                    if (settings.CustomKMSKey)
                    {
                        var directoryAccount = _context.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
                        var key = directoryAccount.KMSKey;
                        if (!string.IsNullOrEmpty(key))
                        {
                            kmsKey = key;
                        }
                    }
                }
                var wsRequest = new WorkspaceRequest
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = wsProps,
                    RootVolumeEncryptionEnabled = root,
                    UserVolumeEncryptionEnabled = user,
                    VolumeEncryptionKey = kmsKey
                };
                // Tags are assigned only when at least one was built, so an empty profile leaves
                // the request's Tags unset.
                if (tags.Count > 0)
                {
                    wsRequest.Tags = tags;
                }

                wsRequests.Add(wsRequest);
            }
            else
            {
                // Without encryption, the request leaves out all three volume-encryption fields.
                var wsRequest = new WorkspaceRequest
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = wsProps
                };
                if (tags.Count > 0)
                {
                    wsRequest.Tags = tags;
                }
                wsRequests.Add(wsRequest);
            }

            // The batch always holds exactly one WorkspaceRequest, so the first pending or failed
            // entry in the response belongs to it.
            var request = new CreateWorkspacesRequest { Workspaces = wsRequests };

            var response = await client.CreateWorkspacesAsync(request);
            var wsId = "";
            // The new WorkSpace id comes from the first pending request. If nothing is pending,
            // wsId stays an empty string.
            if (response.PendingRequests.Any())
            {
                wsId = response.PendingRequests.FirstOrDefault().WorkspaceId;

                _loggingService.CreateLog("Create WorkSpace", $"WorkSpace created for user ({samaccount}): {wsId} from bundle {bundleid}", wsId, samaccount, createdBy, LoggingSeverity.Trace, "UsersController", "CreateWorkspaceFromBundle");

            }

            // Return any errors that might have occurred
            var errorMessage = "";
            // On a failed request the first error message is returned, and no PortalTask or
            // DirectoryWorkspace row is written. A non-empty return value therefore signals
            // failure.
            if (response.FailedRequests.Count >= 1)
            {
                errorMessage = response.FailedRequests.FirstOrDefault().ErrorMessage;
                _loggingService.CreateErrorLog($"Create WorkSpace failed for user {samaccount}: " + errorMessage, "UsersController", "CreateWorkspaceFromBundle", LoggingSeverity.Error);
                using (var _context = _contextFactory.CreateDbContext())
                {
                    var ss = FindUserbyUsername(samaccount, directoryid);
                }

                return errorMessage;
            }

            using (var _context = _contextFactory.CreateDbContext())
            {
                // The directory lookup supplies the first and last names stored on the portal
                // task.
                var user1 = FindUserbyUsername(samaccount, directoryid);
                var initEmail = createdBy;
                // Records the creation as a portal task at step 4, with the WorkSpace flagged as
                // created but the task not completed and no email sent. InitiatorEmail takes the
                // createdBy value.
                var portalTask = new PortalTask
                {
                    UpdateTime = DateTime.Now,
                    Step = 4,
                    UserName = samaccount,
                    DirectoryId = directoryid,
                    RunningMode = mode,
                    BundleId = bundleid,
                    CopyUser = false,
                    UserCreated = false,
                    CreateUser = false,
                    CreateWorkpace = true,
                    WorkSpaceCreated = true,
                    Completed = false,
                    EmailSent = false,
                    Email = email,
                    Surname = user1.LastName,
                    FirstName = user1.FirstName,
                    Initiator = createdBy,
                    InitiatorEmail = initEmail,
                    workspaceid = wsId,
                    Account = dirRegion.AccountId
                };
                _context.PortalTasks.Add(portalTask);
                // The portal task is saved on its own before the WorkSpace row is added.
                _context.SaveChanges();

                // The API has only queued the creation at this point, so the row starts with State
                // "PENDING", ComputerName "UNAVAILABLE" and empty compute type and IP. Region,
                // code and alias are copied from the directory row.
                var workspace = new DirectoryWorkspace
                {
                    DirectoryId = directoryid,
                    Username = samaccount,
                    RunningMode = mode,
                    BundleId = bundleid,
                    State = "PENDING",
                    WorkSpId = wsId,
                    Updatetime = DateTime.Now,
                    ComputerName = "UNAVAILABLE",
                    ComputeTypeName = "",
                    IpAddress = "",
                    Region = dirRegion.DirectoryRegion,
                    RegCode = dirRegion.DirectoryCode,
                    RegCodeAlias = dirRegion.ConnectionAlias,
                    Account = dirRegion.AccountId,
                    CreateDate = DateTime.Now,
                    Email = email
                };

                _context.DirectoryWorkspaces.Add(workspace);
                _context.SaveChanges();
                // Adds a Create entry to the WorkSpace history under the new id.
                _reportService.LogCreation(wsId, samaccount, WorkspaceHistoryAction.Create);
            }

            // Reaching this point means no request failed, so errorMessage is still the empty
            // string.
            return errorMessage;
        }

        /// <summary>
        /// Resolves a directory user's display fields by account name.
        /// </summary>
        private Models.Dto.ADUser FindUserbyUsername(string searchQuery, string directoryid)
        {
            // Only a fresh context for reading the portal configuration and directory credentials
            // is opened here; the directory query itself goes through
            // System.DirectoryServices.AccountManagement.
            using (var _context = _contextFactory.CreateDbContext())
            {
                var portalConfig = _context.PortalConfiguration.FirstOrDefault();
                string netbios = "";
                string adpassword = "";
                string aduser = "";

                // In forest mode the bind credentials and NetBIOS name come from the account row
                // tied to this directory. Otherwise the single portal-wide directory credentials
                // are used.
                if (portalConfig.Forest)
                {
                    var directoryAccount = _context.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
                    aduser = directoryAccount.Account;
                    adpassword = directoryAccount.PasswordDecrypted;
                    netbios = directoryAccount.NetBios;
                }
                else
                {
                    netbios = portalConfig.NetBiosName;
                    aduser = portalConfig.ADUser;
                    adpassword = portalConfig.ADPwdDecrypted;
                }

                // Binds to the domain named by the NetBIOS name with the chosen service account.
                PrincipalContext ctx = new PrincipalContext(ContextType.Domain, netbios, aduser, adpassword);
                // Strips any "DOMAIN\" prefix, because FindByIdentity is given the bare account
                // name.
                var userusername = searchQuery.Substring((searchQuery.LastIndexOf("\\") + 1));
                UserPrincipal foundUser = UserPrincipal.FindByIdentity(ctx, userusername);

                // UserName is rebuilt as netbios + "\" + SamAccountName, so it carries the
                // configured NetBIOS name even if the input used a different prefix.
                var adUser = new Models.Dto.ADUser
                {
                    UserName = netbios + "\\" + foundUser.SamAccountName,
                    DisplayName = foundUser.DisplayName,
                    FirstName = foundUser.GivenName,
                    LastName = foundUser.Surname,
                    Email = foundUser.EmailAddress
                };
                return adUser;
            }
        }

        /// <summary>
        /// Migrate a workspace
        /// </summary>
        /// <param name="account">Account alias of the WorkSpace</param>
        /// <param name="region">Region of the WorkSpace</param>
        /// <param name="bundleId">New Bundle Id</param>
        /// <param name="workspaceId">Source WorkSpace Id</param>
        /// <returns>The migrate response</returns>
        public async Task<MigrateWorkspaceResponse> MigrateWorkspace(string account, string region, string bundleId, string workspaceId)
        {
            // The caller supplies the account and region directly, with no database lookup, unlike
            // the id-based overload.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
            var request = new MigrateWorkspaceRequest
            {
                BundleId = bundleId,
                SourceWorkspaceId = workspaceId
            };

            var response = await client.MigrateWorkspaceAsync(request);
            // A Migrate history entry is written only when the HTTP status is OK, with "migration"
            // as the user. The response is returned whatever its status.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                _reportService.LogCreation(workspaceId, "migration", WorkspaceHistoryAction.Migrate);
            }
            return response;
        }

        /// <summary>
        /// Migrate a WorkSpace to a new Bundle identified by directoryWorkspace Id.
        /// </summary>
        public async Task<string> MigrateWorkspace(int id, string bundleId, string username = "")
        {
            // Any exception, from the database, client creation or API call, is written to the
            // file log, and the method returns "Bad Request".
            try
            {
                using (var _context = _contextFactory.CreateDbContext())
                {

                    // Find looks the row up by its primary key, the DirectoryWorkspace id, not by
                    // the AWS WorkSpace id.
                    var dirworkspace = _context.DirectoryWorkspaces.Find(id);
                    if (dirworkspace == null)
                    {
                        return "Bad Request";
                    }

                    // Account and region are taken from the stored row, so the client targets the
                    // account and region recorded for that WorkSpace.
                    var client = await _amazonClientFactory.CreateWorkSpacesClient(dirworkspace.Account, dirworkspace.Region);
                    var request = new MigrateWorkspaceRequest
                    {
                        SourceWorkspaceId = dirworkspace.WorkSpId,
                        BundleId = bundleId
                    };

                    var response = await client.MigrateWorkspaceAsync(request);
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        _reportService.LogCreation(dirworkspace.WorkSpId, dirworkspace.Username, WorkspaceHistoryAction.Migrate);
                    }

                    // Unnamed callers are recorded as "System" in the trace log.
                    if (string.IsNullOrEmpty(username))
                    {
                        username = "System";
                    }

                    // The trace log entry is written whatever status the API returned; only the
                    // history entry depends on OK.
                    _loggingService.CreateLog("Bulk Process", "Migrate WorkSpace", dirworkspace.WorkSpId, dirworkspace.Username, username, LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "MigrateWorkSpace");

                    // Returns the status code's enum name, for example "OK".
                    return response.HttpStatusCode.ToString();
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("Error Migrating WorkSpace " + id.ToString() + " " + ex.Message + " " + DateTime.Now.ToString());
                return "Bad Request";
            }
        }

        /// <summary>
        /// Modifies a workspace's properties.
        /// Returns true when the request returned OK.
        /// </summary>
        public async Task<bool> ModifyWorkspaceProperties(ModifyWorkspacePropertiesRequest request, string account, string region)
        {
            // The caller builds the full request, including the WorkSpace id and properties; this
            // method only picks the client for the given account and region.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
            var response = await client.ModifyWorkspacePropertiesAsync(request);
            // Any status other than OK gives false. Exceptions from the client are not caught
            // here.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reboot a batch of WorkSpaces identified by their AWS id + account/region.
        /// </summary>
        public async Task<string> RebootBatch(string account, string region, List<RebootRequest> workSpaces)
        {
            // The outer catch turns exceptions from outside the retry loop, such as creating the
            // context, into an "AS5685"-prefixed message.
            try
            {
                using (var _context = _contextFactory.CreateDbContext())
                {
                    // Attempts are numbered from 1 to MaxRetries inclusive. Each pass either
                    // returns after a completed API call or increments the counter after an
                    // exception.
                    var retries = 1;
                    while (retries <= MaxRetries)
                    {
                        try
                        {
                            // A new client is created on every attempt.
                            var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                            var request = new RebootWorkspacesRequest
                            {
                                RebootWorkspaceRequests = workSpaces
                            };
                            var response = await client.RebootWorkspacesAsync(request);
                            // Each WorkSpace in the request is checked against the response, so
                            // partial success is recorded per WorkSpace.
                            foreach (var wus in workSpaces)
                            {
                                // A workspace counts as rebooted only when FailedRequests does
                                // not list it.
                                var failedResponse = response.FailedRequests != null && response.FailedRequests.Any(x => x.WorkspaceId == wus.WorkspaceId);
                                if (!failedResponse)
                                {
                                    _reportService.LogCreation(wus.WorkspaceId, "Batch Request", WorkspaceHistoryAction.Reboot);
                                    // The database row is matched by AWS WorkSpace id. LastReboot
                                    // is set to now and Uptime reset to 0, then saved right away
                                    // for each WorkSpace.
                                    var workspace = _context.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == wus.WorkspaceId);
                                    workspace.LastReboot = DateTime.Now;
                                    workspace.Uptime = 0;
                                    _context.SaveChanges();
                                    _amazonCoreService.WriteToFile("AS5547 WorkSpace Rebooted " + workspace.WorkSpId + " " + DateTime.Now.ToString());
                                }
                            }

                            // Log failures
                            foreach (var failed in response.FailedRequests ?? Enumerable.Empty<FailedWorkspaceChangeRequest>())
                            {
                                _amazonCoreService.WriteToFile("AS5540 WorkSpace Failed to reboot " + failed.WorkspaceId + " " + failed.ErrorMessage + " " + DateTime.Now.ToString());
                            }
                            retries = 10;
                            // The status code name is returned even when some WorkSpaces failed,
                            // so per-item failures appear only in the file log.
                            return response.HttpStatusCode.ToString();
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the attempt counts as a failed try, including one
                            // from the database updates, and the next try resends the whole list.
                            // The delay comes from GetSleep for the current attempt number,
                            // account and region.
                            _amazonCoreService.WriteToFile("AS5560 AWS API Not accepting requests " + ex.Message + " " + DateTime.Now.ToString());
                            await Task.Delay(_amazonCoreService.GetSleep(retries, account, region));
                            retries++;
                        }
                    }
                    // Reached only after MaxRetries attempts have each thrown.
                    return "A5674 Maximum Retries";
                }
            }
            catch (Exception ex)
            {
                // Exceptions whose message contains "Object reference not set" are left out of the
                // file log, but their message is still returned.
                if (!ex.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("AS5682 Error Rebooting WorkSpace " + ex.Message + " " + DateTime.Now.ToString());
                }
                return "AS5685 " + ex.Message;
            }
        }

        /// <summary>
        /// Reboot a single WorkSpace by DB id with retry on transient failures.
        /// Handles stopped/starting/stopping states by scheduling a Hangfire continuation.
        /// </summary>
        public async Task<string> RebootWorkspace(int id)
        {
            var wsname = "";
            var ws = new DirectoryWorkspace();

            // Uses the signed-in request user's name, or "System" when there is no HTTP context or
            // no name, such as when the method runs as a scheduled job.
            var username = string.IsNullOrWhiteSpace(_httpContextAccessor.HttpContext?.User?.Identity?.Name) ? "System" : _httpContextAccessor.HttpContext.User.Identity.Name;
            try
            {
                using (var _context = _contextFactory.CreateDbContext())
                {
                    // The lookup is by the DirectoryWorkspace primary key, the same value that
                    // scheduled follow-up jobs pass back in as id.
                    ws = _context.DirectoryWorkspaces.FirstOrDefault(x => x.DirectoryWorkspaceId == id);

                    if (ws == null)
                    {
                        _amazonCoreService.WriteToFile("Could not find WorkSpace to reboot " + id.ToString() + " " + DateTime.Now.ToString());
                        return "AS 4098 - Could not find WorkSpace";
                    }
                    // The AWS id is kept outside the try so the outer catch can include it in its
                    // log line.
                    wsname = ws.WorkSpId;
                    var Retries = 1;
                    while (Retries <= MaxRetries)
                    {
                        try
                        {
                            var client = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);

                            // A one-item reboot batch, so the first failed request, if any,
                            // belongs to this WorkSpace.
                            var rebootRequests = new List<RebootRequest>
                            {
                                new RebootRequest
                                {
                                    WorkspaceId = ws.WorkSpId
                                }
                            };
                            var request2 = new RebootWorkspacesRequest
                            {
                                RebootWorkspaceRequests = rebootRequests
                            };

                            var describe = await client.RebootWorkspacesAsync(request2);

                            //Handle failed request - WS requires a start
                            if (describe.FailedRequests != null && describe.FailedRequests.Any())
                            {
                                var failedReason = describe.FailedRequests.FirstOrDefault();
                                // Only the invalid-state error leads to checking the WorkSpace
                                // status. Any other failure is logged and returned as "ErrorCode
                                // ErrorMessage".
                                if (failedReason.ErrorCode == "ResourceInvalidState.Workspace")
                                {
                                    try
                                    {
                                        var state = await _amazonSupportService.GetWorkSpaceStatus(ws.WorkSpId, ws.Account, ws.Region);
                                        // A stopped WorkSpace is started now and a new
                                        // RebootWorkspace run for the same id is scheduled 15
                                        // minutes later.
                                        if (state == "STOPPED")
                                        {
                                            // Remove previously scheduled before to avoid multiple jobs.
                                            foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                            {
                                                if (job.Value.Job.Args[0].ToString() == id.ToString())
                                                {
                                                    var toDelete = BackgroundJob.Delete(job.Key);
                                                }
                                            }

                                            // Start and push the reboot to Hangfire
                                            await StartWorkspaceForReboot(id);

                                            BackgroundJob.Schedule(() => RebootWorkspace(id), TimeSpan.FromMinutes(15));
                                            _amazonCoreService.WriteToFile("Starting Stopped WorkSpace to reboot " + ws.WorkSpId + " " + DateTime.Now.ToString());

                                            if (string.IsNullOrEmpty(username))
                                            {
                                                _loggingService.CreateLog("Bulk Process", "Starting stopped WorkSpace to reboot", ws.WorkSpId, ws.Username, "System", LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                            }
                                            else
                                            {
                                                _loggingService.CreateLog("Bulk Process", "Starting stopped WorkSpace to reboot", ws.WorkSpId, ws.Username, username, LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                            }
                                        }
                                        else if (state == "STARTING")
                                        {
                                            // Remove previously scheduled before to avoid multiple jobs.
                                            foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                            {
                                                if (job.Value.Job.Args[0].ToString() == id.ToString())
                                                {
                                                    var toDelete = BackgroundJob.Delete(job.Key);
                                                }
                                            }
                                            BackgroundJob.Schedule(() => RebootWorkspace(id), TimeSpan.FromMinutes(15));
                                            _amazonCoreService.WriteToFile("Starting WorkSpace scheduled to reboot " + ws.WorkSpId + " " + DateTime.Now.ToString());

                                            if (string.IsNullOrEmpty(username))
                                            {
                                                _loggingService.CreateLog("Bulk Process", "Starting WorkSpace scheduled to reboot", ws.WorkSpId, ws.Username, "System", LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                            }
                                            else
                                            {
                                                _loggingService.CreateLog("Bulk Process", "Starting WorkSpace scheduled to reboot", ws.WorkSpId, ws.Username, username, LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                            }
                                        }
                                        else if (state == "STOPPING")
                                        {
                                            // Remove previously scheduled before to avoid multiple jobs.
                                            foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                            {
                                                if (job.Value.Job.Args[0].ToString() == id.ToString())
                                                {
                                                    var toDelete = BackgroundJob.Delete(job.Key);
                                                }
                                            }
                                            // Two separate scheduled jobs are created here, and
                                            // only the RebootWorkspace one is matched by the
                                            // cleanup scans.
                                            BackgroundJob.Schedule(() => StartWorkspaceForReboot(id), TimeSpan.FromMinutes(10));
                                            BackgroundJob.Schedule(() => RebootWorkspace(id), TimeSpan.FromMinutes(20));
                                            _amazonCoreService.WriteToFile("Stopping WorkSpace scheduled to restart then reboot " + ws.WorkSpId + " " + DateTime.Now.ToString());
                                            if (string.IsNullOrEmpty(username))
                                            {
                                                _loggingService.CreateLog("Bulk Process", "Stopping WorkSpace scheduled to restart then reboot", ws.WorkSpId, ws.Username, "System", LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                            }
                                            else
                                            {
                                                _loggingService.CreateLog("Bulk Process", "Stopping WorkSpace scheduled to restart then reboot", ws.WorkSpId, ws.Username, username, LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                            }
                                        }
                                        else if (state == "REBOOTING")
                                        {
                                            _amazonCoreService.WriteToFile("WorkSpace Already Rebooting " + ws.WorkSpId + " " + DateTime.Now.ToString());
                                        }
                                        else
                                        {
                                            _amazonCoreService.WriteToFile("WorkSpace not in a state to AutoReboot " + state + " " + ws.WorkSpId + " " + DateTime.Now.ToString());
                                        }
                                    }
                                    catch { };
                                    return "WorkSpace will be started and a reboot queued";
                                }
                                _amazonCoreService.WriteToFile("WorkSpace Failed to reboot " + ws.WorkSpId + " " + failedReason.ErrorMessage + " " + DateTime.Now.ToString());
                                return failedReason.ErrorCode + " " + failedReason.ErrorMessage;
                            }

                            // The reboot has already been accepted at this point, so errors in the
                            // bookkeeping below are logged at Information level and do not change
                            // the returned status.
                            try
                            {
                                var userName = "System";

                                if (!string.IsNullOrEmpty(_httpContextAccessor?.HttpContext?.User?.Identity?.Name))
                                {
                                    userName = _httpContextAccessor.HttpContext.User.Identity.Name;
                                }
                                // A Reboot history entry is written only for an OK status.
                                if (describe.HttpStatusCode == HttpStatusCode.OK)
                                {
                                    _reportService.LogCreation(ws.WorkSpId, ws.Username, WorkspaceHistoryAction.Reboot);
                                }

                                if (string.IsNullOrEmpty(userName))
                                {
                                    _loggingService.CreateLog("Auto Reboot", "Reboot WorkSpace", ws.WorkSpId, ws.Username, "System", LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                }
                                else
                                {
                                    _loggingService.CreateLog("Auto Reboot", "Reboot WorkSpace", ws.WorkSpId, ws.Username, userName, LoggingSeverity.Trace, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                                }

                                // ws was loaded through this same context, so SaveChangesAsync
                                // writes the new LastReboot and the reset Uptime.
                                ws.LastReboot = DateTime.Now;
                                ws.Uptime = 0;
                                await _context.SaveChangesAsync();

                                // Remove hangfire jobs
                                foreach (var job in JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Where(x => x.Value.Job.Method.Name == "RebootWorkspace"))
                                {
                                    if (job.Value.Job.Args[0].ToString() == id.ToString())
                                    {
                                        var toDelete = BackgroundJob.Delete(job.Key);
                                    }
                                }
                                _amazonCoreService.WriteToFile("WorkSpace Rebooted " + ws.WorkSpId + " " + DateTime.Now.ToString());
                            }
                            catch (Exception logEx)
                            {
                                _loggingService.CreateLog("Auto Reboot", logEx.Message, ws.WorkSpId, ws.Username, "System", LoggingSeverity.Information, "AmazonWorkspaceLifecycleService", "RebootWorkSpace");
                            }
                            // Returns the status code's enum name, for example "OK".
                            return describe.HttpStatusCode.ToString();
                        }
                        catch (Exception ex)
                        {
                            // An exception from the client or the API call counts as a failed
                            // attempt. Thread.Sleep blocks the current thread for the GetSleep
                            // delay before the next try, unlike the awaited delay used for batch
                            // reboots.
                            _amazonCoreService.WriteToFile("AS 5106 4160 4178 AWS API Not accepting requests " + ex.Message + " " + DateTime.Now.ToString());
                            System.Threading.Thread.Sleep(_amazonCoreService.GetSleep(Retries, ws.Account, ws.Region));
                            Retries++;
                        }
                    }
                    // Reached only after every one of the MaxRetries attempts threw.
                    return "AS 5111 Maximum Retries";
                }
            }
            catch (Exception ex)
            {
                // Null-reference messages are left out of the file log, but the method still
                // returns "AS 4170 " followed by the exception message.
                if (!ex.Message.Contains("Object reference not set"))
                {
                    _amazonCoreService.WriteToFile("Error Rebooting WorkSpace " + id.ToString() + " " + wsname + " " + ex.Message + " " + DateTime.Now.ToString());
                }
                return "AS 4170 " + ex.Message;
            }
        }

    }
}
