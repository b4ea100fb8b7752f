/*
 * Provisions Amazon WorkSpaces and EC2 instances for SNOW requests and records them in the
 * WsmContext database, with a few lookup and update helpers alongside. Each WorkSpace path first
 * resolves a directory, either from the directory id it is given or from an enabled auto-provision
 * profile. It then builds a one-item CreateWorkspacesRequest with optional volume encryption and
 * tags and sends it through a client built for that directory's account and region. On a PENDING
 * reply it stores a PortalTask at step 4 and a DirectoryWorkspace marked PENDING. The EC2 path
 * resolves an instance type and schedule type by name, launches one instance, stores an
 * Ec2Instance row and, when a schedule is named, an Ec2Schedule linked to it. Each database use
 * opens its own context from the factory, and outcomes come back in SnowCreateResultDto.Message.
 */
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;       // ADUser
using Models.Dto.Snow;
using Models.Enums;
using Services.AmazonWsm;

namespace Services;

/// <summary>
/// Holds only injected services in its fields; all request data lives in locals and in contexts
/// created per call, so no state carries over between calls.
/// </summary>
public class SnowService : ISnowService
{
    /// <summary>
    /// Used only for FindADUser, whose email, first name and last name are copied onto the
    /// PortalTask and DirectoryWorkspace rows.
    /// </summary>
    private readonly IActiveDirectoryService _activeDirectoryService;
    /// <summary>
    /// Builds WorkSpaces and EC2 clients for a given AWS account id and region, so each call
    /// targets the account that owns the directory or the instance type.
    /// </summary>
    private readonly IAmazonClientFactory _amazonClientFactory;
    /// <summary>
    /// Used here only for WriteToFile, a plain-text progress trail kept next to the structured
    /// entries written through _loggingService.
    /// </summary>
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly IAmazonValidationService _amazonValidationService;
    /// <summary>
    /// A factory rather than one shared context: each method creates and disposes its own
    /// WsmContext, so the async methods never share a change tracker.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Receives a Created history entry for each WorkSpace once its database rows are saved.
    /// </summary>
    private readonly ReportService _reportService;

    public SnowService(
        IActiveDirectoryService activeDirectoryService,
        IAmazonClientFactory amazonClientFactory,
        IAmazonCoreService amazonCoreService,
        IAmazonValidationService amazonValidationService,
        IDbContextFactory<WsmContext> contextFactory,
        IHttpContextAccessor httpContextAccessor,
        ILoggingService loggingService,
        ReportService reportService)
    {
        _activeDirectoryService = activeDirectoryService;
        _amazonClientFactory = amazonClientFactory;
        _amazonCoreService = amazonCoreService;
        _amazonValidationService = amazonValidationService;
        _contextFactory = contextFactory;
        _httpContextAccessor = httpContextAccessor;
        _reportService = reportService;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Maps an AWS WorkSpace id plus directory id to the local DirectoryWorkspace key. A null
    /// result covers both the case of no matching row and the case of a failed query; the exception
    /// is only written to the console.
    /// </summary>
    public async Task<int?> GetWorkSpaceId(string workSpaceId, string directoryId)
    {
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Both ids must match, so the same WorkSpace id stored under a different directory
                // is not found.
                var c = await db.DirectoryWorkspaces
            .FirstOrDefaultAsync(x => x.WorkSpId == workSpaceId && x.DirectoryId == directoryId);
                if (c == null) { return null; }
                return c.DirectoryWorkspaceId;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("AmazonWorkspaceService 6447 - Unexpected error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Creates one WorkSpace for samaccount in the given directory, using the bundle and running
    /// mode passed in. root and user decide which volumes are encrypted. Tags are attached only
    /// when the list has entries, and the list must not be null because Count is read directly.
    /// Errors are caught and returned as Message text rather than thrown.
    /// </summary>
    public async Task<SnowCreateResultDto> SnowCreate(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user, string apiKey, List<Amazon.WorkSpaces.Model.Tag> tags)
    {
        var result = new SnowCreateResultDto();

        try
        {
            // Timestamps in the file trail use the server's local time, as everywhere else in this
            // class.
            _amazonCoreService.WriteToFile("Start SNOW Provision " + samaccount + " " + DateTime.Now.ToString());

            // These checks run before any database or AWS call. samaccount may carry a domain
            // prefix, which is stripped below.
            if (string.IsNullOrEmpty(samaccount) || string.IsNullOrEmpty(directoryid) || string.IsNullOrEmpty(bundleid))
            {
                _loggingService.CreateErrorLog($"SNOW create request missing details (samaccount: {samaccount}, directoryid: {directoryid}, bundleid:{bundleid})", "SnowService", "SnowCreate", LoggingSeverity.Error);
                _amazonCoreService.WriteToFile("SNOW Create Request missing details " + DateTime.Now.ToString());
                {
                    result.Message = "Error Details missing";
                    return result;
                }

            }

            var username = samaccount.Substring(samaccount.LastIndexOf("\\") + 1);
            Models.Directory? dirRegion = new Models.Directory();
            using (var db = _contextFactory.CreateDbContext())
            {
                // The directory row supplies the AWS account and region for the client, and later
                // the region, code and connection alias stored on the DirectoryWorkspace. A
                // directory id with no row stops the request here.
                dirRegion = db.Directories.FirstOrDefault(x => x.DirectoryId == directoryid);
                if (dirRegion == null)
                {
                    _loggingService.CreateErrorLog("Auto Provision suspended, request for deleted directory (" + directoryid + ") user: " + samaccount, "SnowService", "SnowCreate", LoggingSeverity.Error);
                    _amazonCoreService.WriteToFile("Auto Provision Suspended, Request for deleted Directory " + directoryid + " " + DateTime.Now.ToString());
                    {
                        result.Message = "Error Provisioning WorkSpaces";
                        return result;
                    }

                }
            }
            // The WorkSpaces client is bound to the directory's account and region, so the create
            // request is sent to where that directory lives.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(dirRegion.AccountId, dirRegion.DirectoryRegion);

            var workspaceProperties = new WorkspaceProperties
            {
                RunningMode = mode
            };

            var listOfWorkspaces = new List<WorkspaceRequest>();
            // The single | works like || here because both operands are plain bools. Encrypting
            // either volume needs a key: the AWS-managed WorkSpaces alias is the default. It is
            // replaced by the directory account's KMSKey only when the first CustomSettings row
            // enables custom keys and the saved key is not empty.
            if (user | root)
            {
                var kmsKey = "alias/aws/workspaces";
                using (var db = _contextFactory.CreateDbContext())
                {
                    if (db.CustomSettings.FirstOrDefault().CustomKMSKey)
                    {
                        var savedkey = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid).KMSKey;
                        if (!string.IsNullOrEmpty(savedkey))
                        {
                            kmsKey = savedkey;
                        }
                    }
                }
                var workspaceRequest = new WorkspaceRequest
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = workspaceProperties,
                    RootVolumeEncryptionEnabled = root,
                    UserVolumeEncryptionEnabled = user,
                    VolumeEncryptionKey = kmsKey

                };
                if (tags.Count > 0)
                {
                    workspaceRequest.Tags = tags;
                }
                listOfWorkspaces.Add(workspaceRequest);
            }
            else
            {
                // Without encryption, no VolumeEncryptionKey is set and both volume flags are sent
                // as false.
                var workspaceRequest = new WorkspaceRequest
                {
                    BundleId = bundleid,
                    DirectoryId = directoryid,
                    UserName = username,
                    WorkspaceProperties = workspaceProperties,
                    RootVolumeEncryptionEnabled = false,
                    UserVolumeEncryptionEnabled = false
                };
                if (tags.Count > 0)
                {
                    workspaceRequest.Tags = tags;
                }
                listOfWorkspaces.Add(workspaceRequest);
            }


            var createWorkspacesRequest = new CreateWorkspacesRequest
            {
                Workspaces = listOfWorkspaces
            };

            try
            {
                _amazonCoreService.WriteToFile("Requesting Create SNOW WorkSpace " + samaccount + " " + DateTime.Now.ToString());
                // Only one WorkSpace is in the request, and the code below reads only the first
                // entry of PendingRequests and of FailedRequests.
                var createWorkspacesResponse = await client.CreateWorkspacesAsync(createWorkspacesRequest);
                var wsid = "";
                // wsid stays an empty string unless AWS reports a pending request.
                if (createWorkspacesResponse.PendingRequests.Any())
                {
                    _amazonCoreService.WriteToFile("Creating WorkSpace started for " + createWorkspacesResponse.PendingRequests[0].WorkspaceId + " " + DateTime.Now.ToString());
                    wsid = createWorkspacesResponse.PendingRequests.FirstOrDefault().WorkspaceId;
                    _loggingService.CreateLog("SNOW Create WorkSpace", "Create WorkSpace started for " + samaccount + " / " + wsid, wsid, null, "API/snow", LoggingSeverity.Information, "SnowService", "SnowCreate");
                    _amazonCoreService.WriteToFile("Creation of WorkSpace " + wsid + " Pending " + DateTime.Now.ToString());
                }
                // A failed request returns the AWS error message without writing anything to the
                // database.
                if (createWorkspacesResponse.FailedRequests.Count >= 1)
                {
                    var failedRequest = createWorkspacesResponse.FailedRequests.FirstOrDefault();
                    result.Message = failedRequest.ErrorMessage;
                    _loggingService.CreateErrorLog("Create WorkSpace failed for " + samaccount + ": " + failedRequest.ErrorMessage, "SnowService", "SnowCreate", LoggingSeverity.Error);
                    _amazonCoreService.WriteToFile("AS7930 Creating WorkSpace Failed for " + samaccount + " " + failedRequest.ErrorMessage + " " + DateTime.Now.ToString());
                    result.Message = failedRequest.ErrorMessage;
                    return result;
                }

                // Only a PENDING state leads to database rows. Any other state returns the pending
                // request's ErrorMessage and creates no task.
                if (createWorkspacesResponse.PendingRequests.FirstOrDefault().State.Value == "PENDING")
                {
                    using (var ctx = _contextFactory.CreateDbContext())
                    {

                        // The AD lookup uses the full samaccount, not the stripped user name. Its
                        // email and names fill both rows below.
                        var thisuser = _activeDirectoryService.FindADUser(samaccount, directoryid);

                        // The task is recorded at step 4 with CreateWorkpace and WorkSpaceCreated
                        // set, while Completed and EmailSent stay false, so it is stored as still
                        // open.
                        PortalTask ptask = new PortalTask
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

                            Email = thisuser.Email,
                            Surname = thisuser.LastName,
                            FirstName = thisuser.FirstName,

                            Initiator = "SNOW Create",
                            workspaceid = wsid,
                            Account = dirRegion.AccountId,

                        };
                        ctx.PortalTasks.Add(ptask);
                        // The task is saved on its own before the DirectoryWorkspace is added. A
                        // failure in the second save therefore leaves the task row already stored.
                        ctx.SaveChanges();

                        // The create reply carries no computer name, compute type or IP address,
                        // so these are stored as the text PENDING together with the PENDING state.
                        DirectoryWorkspace dws = new DirectoryWorkspace
                        {
                            DirectoryId = directoryid,
                            Username = samaccount,
                            RunningMode = mode,
                            BundleId = bundleid,
                            State = "PENDING",
                            WorkSpId = wsid,
                            Updatetime = DateTime.Now,
                            UnusedDays = 0,

                            ComputerName = "PENDING",
                            ComputeTypeName = "PENDING",
                            IpAddress = "PENDING",
                            Region = dirRegion.DirectoryRegion,
                            RegCode = dirRegion.DirectoryCode,
                            RegCodeAlias = dirRegion.ConnectionAlias,
                            Account = dirRegion.AccountId,
                            CreateDate = DateTime.Now,
                            Email = thisuser.Email,
                            GivenName = thisuser.FirstName,
                            Surname = thisuser.LastName,

                        };
                        ctx.DirectoryWorkspaces.Add(dws);
                        await ctx.SaveChangesAsync();

                        result.ResourceId = wsid;
                        result.ResourceType = "WorkSpace";
                        result.Message = "Pending";
                        // The history entry is written only after both rows are saved.
                        _reportService.LogCreation(wsid, samaccount, WorkspaceHistoryAction.Created);
                        return result;
                    }
                }
                else
                {
                    var pendingRequest = createWorkspacesResponse.PendingRequests.FirstOrDefault();
                    result.Message = pendingRequest.ErrorMessage;
                    _loggingService.CreateErrorLog("SNOW Create WorkSpace - State was not PENDING for " + samaccount + ": " + pendingRequest.ErrorMessage, "SnowService", "SnowCreate", LoggingSeverity.Error);
                    _amazonCoreService.WriteToFile("SNOW WorkSpace State was not PENDING, No Task Created " + samaccount + " " + pendingRequest.ErrorMessage + " " + DateTime.Now.ToString());
                    result.Message = pendingRequest.ErrorMessage;
                    return result;
                }

            }
            catch (AmazonWorkSpacesException ex)
            {
                // An AWS service error is logged and its message is put into the result. This
                // catch does not return, so control falls through to the final return result.
                Console.WriteLine("AmazonWorkspaceService 6256 - (AWS Exception) Error creating WorkSpaces: " + ex.Message);
                _loggingService.CreateErrorLog("SNOW Create WorkSpace - (AWS Exception) Error creating WorkSpaces: " + ex.Message, "SnowService", "SnowCreate", LoggingSeverity.Error);
                result.Message = ex.Message;
            }
            catch (Exception ex)
            {
                // Any other failure during the AWS call or the database writes ends up here. Rows
                // saved before the failure are kept.
                Console.WriteLine("AmazonWorkspaceService 6260 - Unexpected error during WorkSpace creation: " + ex.Message);
                _loggingService.CreateErrorLog("SNOW Create WorkSpace - Unexpected error during WorkSpace creation: " + ex.Message, "SnowService", "SnowCreate", LoggingSeverity.Error);
                result.Message = ex.Message;
                return result;
            }
        }
        catch (Exception ex)
        {
            // The outer catch covers failures before the AWS call, such as the database lookups or
            // client creation. Within this method, it is the only catch that passes the exception
            // object to the error log.
            Console.WriteLine("AmazonWorkspaceService 6265 - Unexpected error: " + ex.Message);
            _loggingService.CreateErrorLog("SNOW Create WorkSpace - Unexpected error: " + ex.Message, "SnowService", "SnowCreate", LoggingSeverity.Error, ex);
            result.Message = ex.Message;
            return result;
        }
        return result;
    }

    /// <summary>
    /// Creates a WorkSpace for samaccount from the enabled auto-provision profile whose GroupName
    /// is apProfile. That profile supplies the directory, bundle, running mode and encryption
    /// flags. Input and configuration problems return a Message. AWS exceptions, an AD user not
    /// found after AWS accepted the request, and other unexpected errors are logged and rethrown to
    /// the caller.
    /// </summary>
    public async Task<SnowCreateResultDto> ApProfileCreateWorkSpace(string samaccount, string apProfile, List<Amazon.WorkSpaces.Model.Tag> tags)
    {
        var result = new SnowCreateResultDto();

        try
        {
            if (string.IsNullOrWhiteSpace(samaccount))
            {
                _loggingService.CreateErrorLog("SNOW AP Create request missing Samaccount", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                result.Message = "Samaccount is required";
                return result;
            }

            if (string.IsNullOrWhiteSpace(apProfile))
            {
                _loggingService.CreateErrorLog($"SNOW AP Create request missing AP Profile for {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                result.Message = "AP Profile is required";
                return result;
            }

            // Trimming happens after the blank checks, so a profile name with surrounding spaces
            // still matches the GroupName exactly.
            samaccount = samaccount.Trim();
            apProfile = apProfile.Trim();

            // Unlike SnowCreate, a name with no backslash is used as it is. A name ending in a
            // backslash, such as "CORP\", yields an empty user name and is rejected just below.
            var username = samaccount.Contains("\\") ? samaccount.Substring(samaccount.LastIndexOf("\\") + 1) : samaccount;
            if (string.IsNullOrWhiteSpace(username))
            {
                _loggingService.CreateErrorLog($"SNOW AP Create could not determine username from {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                result.Message = "Invalid Samaccount";
                return result;
            }

            string? encryptionKey = null;
            Models.AutoProvision? thisProfile;
            Models.Directory? dirRegion;

            // All configuration reads share one context, which is disposed before the AWS call.
            // AsNoTracking fits because nothing read here is updated.
            using (var db = _contextFactory.CreateDbContext())
            {
                // Fetch the chosen profile (must exist and be enabled)
                thisProfile = await db.AutoProvision
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.GroupName == apProfile && x.EnableProfile);

                if (thisProfile == null)
                {
                    _loggingService.CreateErrorLog($"Auto Provision profile not found or disabled ({apProfile}) user: {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                    _amazonCoreService.WriteToFile($"SNOW AP Create profile not found or disabled {apProfile} {DateTime.Now}");
                    result.Message = $"AP Profile '{apProfile}' was not found or is disabled";
                    return result;
                }

                // Fetch the directory associated with this profile
                dirRegion = await db.Directories
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.DirectoryId == thisProfile.DirectoryId);

                // The profile's DirectoryId must have a Directories row, because that row gives
                // the AWS account and region for the client.
                if (dirRegion == null)
                {
                    _loggingService.CreateErrorLog($"Auto Provision Directory not found ({thisProfile.DirectoryId}) user: {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                    _amazonCoreService.WriteToFile($"SNOW AP Create Directory not found {thisProfile.DirectoryId} {DateTime.Now}");
                    result.Message = "Directory configured against the AP Profile was not found";
                    return result;
                }

                // Key choice differs from SnowCreate. A missing CustomSettings row means the
                // managed alias is used. When custom keys are enabled, however, a missing
                // directory account or a blank KMSKey stops the request instead of falling back to
                // the alias.
                if (thisProfile.EncryptUser || thisProfile.EncryptRoot)
                {
                    encryptionKey = "alias/aws/workspaces";

                    var customKeyEnabled = await db.CustomSettings
                        .AsNoTracking()
                        .FirstOrDefaultAsync();

                    if (customKeyEnabled?.CustomKMSKey == true)
                    {
                        var directoryAccount = await db.DirectoryAccounts
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.DirectoryId == thisProfile.DirectoryId);

                        if (directoryAccount == null)
                        {
                            _loggingService.CreateErrorLog($"Directory Account not found for Directory {thisProfile.DirectoryId}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                            result.Message = "Directory Account configuration was not found";
                            return result;
                        }

                        if (string.IsNullOrWhiteSpace(directoryAccount.KMSKey))
                        {
                            _loggingService.CreateErrorLog($"Custom KMS key enabled but no KMS key configured for Directory {thisProfile.DirectoryId}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                            result.Message = "Custom KMS encryption is enabled but no KMS key is configured";
                            return result;
                        }

                        encryptionKey = directoryAccount.KMSKey;
                    }
                }
            }

            var workspaceProperties = new WorkspaceProperties
            {
                RunningMode = thisProfile.Mode
            };

            var workspaceRequest = new WorkspaceRequest
            {
                BundleId = thisProfile.BundleId,
                DirectoryId = thisProfile.DirectoryId,
                UserName = username,
                WorkspaceProperties = workspaceProperties,
                RootVolumeEncryptionEnabled = thisProfile.EncryptRoot,
                UserVolumeEncryptionEnabled = thisProfile.EncryptUser
            };

            // The key is set only when some volume is encrypted. Otherwise encryptionKey is still
            // null and the property stays unset.
            if (thisProfile.EncryptUser || thisProfile.EncryptRoot)
            {
                workspaceRequest.VolumeEncryptionKey = encryptionKey;
            }

            if (!string.IsNullOrEmpty(thisProfile.BundleId))
            {
                workspaceRequest.BundleId = thisProfile.BundleId;
            }

            // Use the tags passed through to SNOW. Ignore any missing or blank request tags.
            if (tags != null && !tags.Any(x => string.IsNullOrEmpty(x.Key)))
            {
                // Reached only when tags is non-null and every key is non-empty. One tag with an
                // empty or null key drops the whole list, not just that entry, and an empty list
                // leaves Tags unset. Tag values are not checked.
                if (tags?.Count > 0)
                {
                    workspaceRequest.Tags = tags!;
                }
            }

            var createWorkspacesRequest = new CreateWorkspacesRequest
            {
                Workspaces = new List<WorkspaceRequest> { workspaceRequest }
            };

            // The client is built only after every check has passed, from the directory's account
            // and region.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(dirRegion.AccountId, dirRegion.DirectoryRegion);

            _amazonCoreService.WriteToFile($"Requesting AP Create SNOW WorkSpace {samaccount} {DateTime.Now}");

            CreateWorkspacesResponse createWorkspacesResponse;
            // AWS exceptions are written to both logs here and rethrown. The outer catch then logs
            // them once more before rethrowing again.
            try
            {
                createWorkspacesResponse = await client.CreateWorkspacesAsync(createWorkspacesRequest);
            }
            catch (AmazonWorkSpacesException ex)
            {
                _loggingService.CreateErrorLog($"SNOW AP Create WorkSpace - AWS error creating WorkSpace for {samaccount}: {ex.Message}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error, ex);
                _amazonCoreService.WriteToFile($"SNOW AP Create AWS exception for {samaccount}: {ex.Message} {DateTime.Now}");
                throw;
            }

            // FailedRequests may be null here without causing an error. A failure with a blank
            // message is reported with a fixed text instead.
            if (createWorkspacesResponse.FailedRequests?.Any() == true)
            {
                var failedRequest = createWorkspacesResponse.FailedRequests.First();
                var errorMessage = string.IsNullOrWhiteSpace(failedRequest.ErrorMessage)
                    ? "AWS rejected the WorkSpace creation request"
                    : failedRequest.ErrorMessage;

                _loggingService.CreateErrorLog($"Create AP WorkSpace failed for {samaccount}: {errorMessage}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                _amazonCoreService.WriteToFile($"SNOW AP Create WorkSpace failed for {samaccount}: {errorMessage} {DateTime.Now}");
                result.Message = errorMessage;
                return result;
            }

            // A reply with no pending entry, or with a pending entry lacking a WorkSpace id,
            // returns a message and writes no rows.
            var pendingRequest = createWorkspacesResponse.PendingRequests?.FirstOrDefault();
            if (pendingRequest == null)
            {
                _loggingService.CreateErrorLog($"SNOW AP Create WorkSpace - AWS returned no PendingRequest for {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                result.Message = "AWS did not return a pending WorkSpace request";
                return result;
            }

            if (string.IsNullOrWhiteSpace(pendingRequest.WorkspaceId))
            {
                _loggingService.CreateErrorLog($"SNOW AP Create WorkSpace - AWS returned a PendingRequest without a WorkSpace ID for {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                result.Message = "AWS did not return a WorkSpace ID";
                return result;
            }

            // The state comparison ignores case. A null state shows as NULL in the log and as
            // Unknown in the returned message.
            var workspaceState = pendingRequest.State?.Value;

            if (!string.Equals(workspaceState, "PENDING", StringComparison.OrdinalIgnoreCase))
            {
                _loggingService.CreateErrorLog($"SNOW AP Create WorkSpace - Unexpected AWS state '{workspaceState ?? "NULL"}' for {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                result.Message = $"AWS returned unexpected WorkSpace state '{workspaceState ?? "Unknown"}'";
                return result;
            }

            var wsid = pendingRequest.WorkspaceId;

            // This lookup comes after AWS has accepted the request, so a missing user throws with
            // the WorkSpace id in the text. At that point the WorkSpace exists in AWS but has no
            // local rows.
            var thisuser = _activeDirectoryService.FindADUser(samaccount, thisProfile.DirectoryId);
            if (thisuser == null)
            {
                _loggingService.CreateErrorLog($"SNOW AP Create WorkSpace {wsid} accepted by AWS but AD user details could not be found for {samaccount}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error);
                throw new InvalidOperationException($"WorkSpace {wsid} was created by AWS but AD user details could not be found for {samaccount}");
            }

            // Unlike SnowCreate, the task and the DirectoryWorkspace are added to one context and
            // stored by a single SaveChangesAsync, which EF Core wraps in one transaction, so both
            // are saved or neither is.
            using (var db = _contextFactory.CreateDbContext())
            {
                var ptask = new PortalTask
                {
                    UpdateTime = DateTime.Now,
                    Step = 4,
                    UserName = samaccount,
                    DirectoryId = thisProfile.DirectoryId,
                    RunningMode = thisProfile.Mode,
                    BundleId = thisProfile.BundleId,

                    CopyUser = false,
                    UserCreated = false,
                    CreateUser = false,
                    CreateWorkpace = true,
                    WorkSpaceCreated = true,
                    Completed = false,
                    EmailSent = false,

                    Email = thisuser.Email,
                    Surname = thisuser.LastName,
                    FirstName = thisuser.FirstName,

                    Initiator = "SNOW AP Create",
                    workspaceid = wsid,
                    Account = dirRegion.AccountId
                };

                var dws = new DirectoryWorkspace
                {
                    DirectoryId = thisProfile.DirectoryId,
                    Username = samaccount,
                    RunningMode = thisProfile.Mode,
                    BundleId = thisProfile.BundleId,
                    State = "PENDING",
                    WorkSpId = wsid,
                    Updatetime = DateTime.Now,
                    UnusedDays = 0,

                    ComputerName = "PENDING",
                    ComputeTypeName = "PENDING",
                    IpAddress = "PENDING",
                    Region = dirRegion.DirectoryRegion,
                    RegCode = dirRegion.DirectoryCode,
                    RegCodeAlias = dirRegion.ConnectionAlias,
                    Account = dirRegion.AccountId,
                    CreateDate = DateTime.Now,
                    Email = thisuser.Email,
                    GivenName = thisuser.FirstName,
                    Surname = thisuser.LastName
                };

                db.PortalTasks.Add(ptask);
                db.DirectoryWorkspaces.Add(dws);
                await db.SaveChangesAsync();
            }

            // Logging and the history entry follow the save, so they are written only when both
            // rows exist.
            _loggingService.CreateLog("SNOW AP Create WorkSpace", $"Create AP WorkSpace started for {samaccount} / {wsid}", wsid, null, "API/snow", LoggingSeverity.Information, "SnowService", "ApProfileCreateWorkSpace");
            _amazonCoreService.WriteToFile($"Creation of AP WorkSpace {wsid} Pending {DateTime.Now}");
            _reportService.LogCreation(wsid, samaccount, WorkspaceHistoryAction.Created);

            result.ResourceId = wsid;
            result.ResourceType = "WorkSpace";
            result.Message = "Pending";
            return result;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"SNOW AP Create WorkSpace - Unexpected error for {samaccount}: {ex.Message}", "SnowService", "ApProfileCreateWorkSpace", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Launches one EC2 instance for model.UserName from the instance type whose FriendlyName is
    /// model.ComputeType, optionally attaching the schedule named model.ScheduleName. The
    /// instance-type row supplies account, region, AMI, instance type, volume size, encryption, key
    /// pair, subnet, security group and role. With model.SandBox set, the launch is a dry run.
    /// Errors inside the try are returned as Message text.
    /// </summary>
    public async Task<SnowCreateResultDto> SnowCreateEc2(SnowProvisionDto model)
    {

        var result = new SnowCreateResultDto();

        // Both lookups run before the try, so a database error here propagates to the caller
        // instead of becoming a Message. A name with no matching row yields null.
        var schedule = await GetEc2ScheduleType(model.ScheduleName);
        var instance = await GetEc2InstanceType(model.ComputeType);


        try
        {
            _amazonCoreService.WriteToFile("Start SNOW Provision " + model.UserName + " " + DateTime.Now.ToString());

            // Stops when the user name is empty or when either name did not resolve to a row.
            if (string.IsNullOrEmpty(model.UserName) || schedule == null || instance == null)
            {
                _loggingService.CreateErrorLog($"SNOW create request missing details (samaccount: {model.UserName}, Schedule:{model.ScheduleName}, Instance:{model.ComputeType})", "SnowService", "SnowCreateEc2", LoggingSeverity.Error);
                _amazonCoreService.WriteToFile("SNOW Create EC2 Request missing details " + DateTime.Now.ToString());
                {
                    result.Message = "Error: Details missing";
                    return result;
                }

            }

            using var db = _contextFactory.CreateDbContext();
            var ec2Settings = await db.Ec2InstanceTypes
                .FirstOrDefaultAsync(x => x.FriendlyName == model.ComputeType);
            // Same stripping as SnowCreate, but the UserId tag below still carries the full
            // model.UserName.
            var username = model.UserName.Substring(model.UserName.LastIndexOf("\\") + 1);
            // The EC2 client is bound to the instance type's account and region, and the AMI,
            // subnet and security group ids are used there.
            var c = await _amazonClientFactory.CreateEc2Client(instance.AwsAccountId, instance.Region);
            // The AMI is described first to learn its root device name. The encrypted mapping
            // below then replaces the image's own root volume instead of adding another disk.
            var resp = await c.DescribeImagesAsync(new DescribeImagesRequest
            {
                ImageIds = new List<string> { instance.AmiId! }
            });

            if (resp == null || resp.Images == null || !resp.Images.Any())
            {
                result.Message = $"Error: AMI not found: {instance.AmiId}";
                return result;
            }

            var image = resp.Images.FirstOrDefault();
            if (image == null)
            {
                result.Message = $"Error: AMI not found: {instance.AmiId}";
                return result;
            }

            // Get default root device name
            var rootDeviceName = image.RootDeviceName;
            if (string.IsNullOrWhiteSpace(rootDeviceName))
            {
                result.Message = $"Error: AMI {instance.AmiId} has no root device name.";
                return result;
            }
            // Add block device mappings with encryption

            var runRequest = new RunInstancesRequest
            {
                ImageId = instance.AmiId!,
                InstanceType = new Amazon.EC2.InstanceType(instance.InstanceType!),
                MinCount = 1,
                MaxCount = 1,
                KeyName = instance.KeyPairName!,
                DryRun = model.SandBox,
                SecurityGroupIds = new List<string> { instance.SecurityGroupId! },
                SubnetId = instance.SubnetId!,
                BlockDeviceMappings = new List<BlockDeviceMapping>
                    {
                        new BlockDeviceMapping
                        {
                            // A VolumeSizeGB of 0 is sent as 100 GB. The gp3 root volume is
                            // deleted when the instance terminates.
                            DeviceName = rootDeviceName, // Use correct root device from AMI
                            Ebs = new EbsBlockDevice
                            {
                                VolumeSize = instance.VolumeSizeGB== 0 ? 100 : instance.VolumeSizeGB,
                                Encrypted = instance.Encrypted!,
                                VolumeType = "gp3",
                                DeleteOnTermination = true
                            }
                        }
                    },
                TagSpecifications = new List<TagSpecification> {
                        new TagSpecification
                        {
                            // Model tags are mapped from TagName and TagValue, then followed by
                            // WSM-Managed=true and UserId. A null Tags list gives just these two
                            // tags.
                            ResourceType =  Amazon.EC2.ResourceType.Instance,
                            Tags = (model.Tags?.Select(t => new Amazon.EC2.Model.Tag { Key = t.TagName, Value = t.TagValue })
                                     ?? Enumerable.Empty<Amazon.EC2.Model.Tag>())
                                    .Concat(new[] {
                                        new Amazon.EC2.Model.Tag("WSM-Managed", "true"),
                                        new Amazon.EC2.Model.Tag("UserId", model.UserName)
                                    })
                                    .ToList()
                        }
                    }
            };

            // The IAM instance profile is attached only when a role name is configured for the
            // instance type.
            if (!string.IsNullOrWhiteSpace(instance.Ec2Role))
            {
                runRequest.IamInstanceProfile = new IamInstanceProfileSpecification
                {
                    Name = instance.Ec2Role,
                };
            }

            // With DryRun set, this call throws instead of returning. The catch below turns the
            // expected dry-run message into a result.
            var runResponse = await c.RunInstancesAsync(runRequest);
            // Reservation and Instances may be null. If no instance comes back, the response
            // metadata is logged and an error message returned.
            var newInstance = runResponse.Reservation?.Instances?.FirstOrDefault();
            if (newInstance == null)
            {
                _amazonCoreService.WriteToFile("Failed Create SNOW EC2 WorkSpace " + model.UserName + " " + DateTime.Now.ToString());
                _loggingService.CreateErrorLog($"Create EC2 WorkSpace failed for {model.UserName}: {runResponse.ResponseMetadata}", "SnowService", "SnowCreateEc2", LoggingSeverity.Error);
                result.Message = "Error: Failed to Created EC2 Instance";
                return result;
            }
            _loggingService.CreateLog("SNOW Create WorkSpace", $"Create WorkSpace started for {model.UserName} / {newInstance.InstanceId}", newInstance.InstanceId, null, "API/snow", LoggingSeverity.Information, "SnowService", "SnowCreateEc2");
            _amazonCoreService.WriteToFile("Create SNOW EC2 WorkSpace " + newInstance.InstanceId + " " + model.UserName + " " + DateTime.Now.ToString());

            result.ResourceId = newInstance.InstanceId;
            result.Message = "WorkSpace EC2 Creating";
            result.ResourceType = "WorkSpace EC2";
            // State, instance type, key name and platform come from the launch reply. LaunchTime
            // is the server's local time at this point, not the time reported by AWS.
            var ec2 = new Ec2Instance
            {
                InstanceId = newInstance.InstanceId,
                State = newInstance.State.Name.Value,
                InstanceType = newInstance.InstanceType.Value,
                Region = instance.Region,
                Account = instance.AwsAccountId,
                Ec2InstanceTypeId = instance.Id,
                KeyName = newInstance.KeyName,
                Platform = newInstance.Platform.Value,
                RequiredComputerName = model.RequiredComputerName,
                LaunchTime = DateTime.Now
            };

            // The instance row is saved before the schedule, so the schedule can be linked to an
            // existing row afterwards.
            await db.Ec2Instances.AddAsync(ec2);
            await db.SaveChangesAsync();

            // if user has entered a schedule then assign it
            if (!string.IsNullOrEmpty(model.ScheduleName))
            {
                // The schedule stores the server's local time zone, converted from its Windows id
                // to IANA form, e.g. "GMT Standard Time" becomes "Europe/London".
                string ianaTimeZone = TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id);

                // Each instance gets its own Ec2Schedule row, enabled at once and filled from the
                // schedule type's weekday, Saturday and Sunday start and stop times.
                var ec2Schedule = new Ec2Schedule
                {
                    InstanceId = newInstance.InstanceId,
                    Enabled = true,
                    TimeZoneId = ianaTimeZone,
                    SaturdayStart = schedule.SaturdayStart,
                    SaturdayStop = schedule.SaturdayStop,
                    SundayStart = schedule.SundayStart,
                    SundayStop = schedule.SundayStop,
                    WeekdayStart = schedule.WeekdayStart,
                    WeekdayStop = schedule.WeekdayStop
                };
                db.Ec2Schedules.Add(ec2Schedule);
                // The schedule is saved first so its generated Id is available. The instance row
                // is then fetched from the same context and linked to it in a second save.
                await db.SaveChangesAsync();
                var r = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == newInstance.InstanceId);
                r.Ec2ScheduleId = ec2Schedule.Id;
                await db.SaveChangesAsync();

                // Apply runs only after the schedule is stored and linked to the instance.
                Ec2ScheduleRegistrar.Apply(ec2Schedule);
            }
            return result;
        }
        catch (Amazon.EC2.AmazonEC2Exception ex)
        {
            // Check if the response returned is the standard DryRun confirmation
            if (ex.Message == "Request would have succeeded, but DryRun flag is set.")
            {
                // The dry-run reply is matched by its exact message text. It returns the
                // ResourceId i-DryRun with the WorkSpace EC2 type and is not logged as an error.
                result.ResourceId = "i-DryRun";
                result.Message = ex.Message;
                result.ResourceType = "WorkSpace EC2";
                return result;
            }

            // Any other EC2 service error is logged with its exception and returned as the
            // Message, falling through to the final return.
            _loggingService.CreateErrorLog($"SNOW Create WorkSpace - Unexpected error: {ex.Message}", "SnowService", "SnowCreateEc2", LoggingSeverity.Error, ex);
            result.Message = ex.Message;
        }
        catch (Exception ex)
        {

            // Failures outside the EC2 SDK, such as the database saves or the time zone
            // conversion, are handled the same way. The instance may already be running at that
            // point.
            _loggingService.CreateErrorLog($"SNOW Create WorkSpace - Unexpected error: {ex.Message}", "SnowService", "SnowCreateEc2", LoggingSeverity.Error, ex);
            result.Message = ex.Message;
        }
        return result;
    }

    // WSMENHANCE-58: flip LitigationHold on every WorkSpace currently assigned to a user,
    // resolved from DirectoryWorkspace via Username.
    public async Task<SnowCreateResultDto> ChangeLitigationHoldStatus(string samaccount, bool litigationHold, string requester)
    {
        var result = new SnowCreateResultDto();
        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Matches the stored Username as written. Both create paths store the full
                // samaccount there rather than the stripped user name.
                var userWorkspaces = await db.DirectoryWorkspaces
                    .Where(x => x.Username == samaccount)
                    .ToListAsync();

                // No matching rows returns a message rather than an error, and nothing is saved.
                if (!userWorkspaces.Any())
                {
                    result.Message = $"No WorkSpaces found for {samaccount}";
                    return result;
                }

                foreach (var ws in userWorkspaces)
                {
                    ws.LitigationHold = litigationHold;
                }
                // All rows are updated in one save before any log entry is written. If the save
                // fails, no per-WorkSpace entries are logged and the exception is logged and
                // rethrown.
                await db.SaveChangesAsync();

                foreach (var ws in userWorkspaces)
                {
                    // One log entry is written per WorkSpace, keyed by its AWS WorkSpace id.
                    _loggingService.CreateLog("Change Litigation Hold Status", $"Litigation Hold status changed for {samaccount} to {litigationHold} by {requester}", ws.WorkSpId, null, "API/snow", LoggingSeverity.Information, "SnowService", "ChangeLitigationHoldStatus");
                }

                result.Message = $"Litigation Hold status changed for {samaccount} to {litigationHold} by {requester}";
                return result;
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"SNOW Change Litigation Hold Status {samaccount} - Unexpected error: {ex.Message}", "SnowService", "ChangeLitigationHoldStatus", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the first schedule type with exactly this name, or null if there is none.
    /// SnowCreateEc2 calls it before its try block.
    /// </summary>
    public async Task<Ec2ScheduleType?> GetEc2ScheduleType(string scheduleName)
    {
        using var db = _contextFactory.CreateDbContext();
        var d = await db.Ec2ScheduleTypes.FirstOrDefaultAsync(x => x.ScheduleName == scheduleName);
        return d;

    }

    /// <summary>
    /// Returns the first instance type with exactly this FriendlyName, or null if there is none. It
    /// uses its own context, separate from the one SnowCreateEc2 opens later.
    /// </summary>
    public async Task<Ec2InstanceType?> GetEc2InstanceType(string friendlyName)
    {
        using var db = _contextFactory.CreateDbContext();
        var d = await db.Ec2InstanceTypes.FirstOrDefaultAsync(x => x.FriendlyName == friendlyName);
        return d;

    }

    /// <summary>
    /// Assigns the new password to PasswordDecrypted on every directory account row whose NetBios
    /// and Account match the model. No match saves nothing and raises no error, and exceptions are
    /// not caught here.
    /// </summary>
    public async Task UpdateDirectoryAccountCredentials(SnowUpdateCredentialDto model)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var matches = await db.DirectoryAccounts
                .Where(x => x.NetBios == model.Netbios && x.Account == model.Samaccount)
                .ToListAsync();
            
            foreach (var match in matches)
            {
                match.PasswordDecrypted = model.NewPassword;
            }

            await db.SaveChangesAsync();
        }
    }
}
