/*
 * Keeps the portal database in step with Amazon WorkSpaces across the configured accounts and
 * regions. It covers WorkSpace rows, connection state, directories, bundles, service quotas,
 * AppStream and WorkSpaces prices, orphan status against Active Directory, temporary WorkSpace
 * expiry and password checks. Most methods loop over accounts and then regions, get a WorkSpaces
 * client from the client factory or build one with assumed-role credentials, read from AWS, and
 * upsert rows through a short-lived WsmContext from the context factory. Full updates reconcile
 * each directory through BatchFullUpdateWorkSpaces and then refresh connection status. Lighter
 * updates describe known WorkSpace IDs in groups of 25 and copy each result onto its tracked row
 * through UpdateWorkspaceInfo, which leaves the save to the caller. Failures are mostly caught per
 * account, region, directory or item and written to the log file or error log, so one bad item
 * does not stop the rest.
 */
using Amazon;
using Amazon.Pricing.Model;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Enums;
using Models.Requests;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net;
using Amazon.ServiceQuotas.Model;
using Services.AmazonWsm.Strategies;
using Services.AmazonWsm.Facades;
using Amazon.Pricing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.AmazonWsm.Builders;
using System.Linq.Expressions;
using Amazon.DirectoryService;

namespace Services.AmazonWsm
{
    public class AmazonWorkspaceUpdateService : IAmazonWorkspaceUpdateService
    {
        /// <summary>
        /// Static, so every instance shares it. Each construction overwrites it with the core
        /// service's jitter value, so the instance built last decides it for all.
        /// </summary>
        public static int Jitter;
        /// <summary>
        /// Static retry ceiling, refreshed on each construction from the core service.
        /// BatchFullUpdateWorkSpaces hands it to AmazonRetryStrategy when it lists a directory's
        /// WorkSpaces.
        /// </summary>
        public static int MaxRetries;

        private readonly IActiveDirectoryService _activeDirectoryService;
        private readonly ICommunicationService _communicationService;
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonCostOptimizerService _amazonCostOptimizerService;
        private readonly IAmazonSupportService _amazonSupportService;
        private readonly IAmazonWorkspaceAuthorisationService _amazonWorkspaceAuthorisationService;
        private readonly IAmazonWorkspaceDetailsService _amazonWorkspaceDetailsService;
        private readonly IAmazonWorkspaceImageService _amazonWorkspaceImageService;
        private readonly IAmazonWorkspaceLifecycleService _amazonWorkspaceLifecycleService;
        /// <summary>
        /// Supplies the service instance through which UpdateQuota runs GetWorkspaceLimits.
        /// </summary>
        private readonly IAmazonServiceFactory _amazonServiceFactory;
        /// <summary>
        /// Each method creates its own WsmContext from this factory and disposes it. A context is
        /// shared between calls only where it is passed in as a parameter, as with UpdateWorkSpaces
        /// and UpdateConnectionStatusForWorkspaces.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Records WorkSpace history entries and deletions when the full update removes or creates
        /// database rows.
        /// </summary>
        private readonly ReportService _reportService;
        /// <summary>
        /// Protects the WorkSpace ID and new expiry date that go into the extension link of the
        /// temporary-WorkSpace notice.
        /// </summary>
        private readonly Validators.WorkspaceIdProtection _workspaceIdProtection;

        /// <summary>
        /// Stores the injected collaborators and then reads the retry and jitter settings from the
        /// core service into the static fields. Those two calls run on every construction.
        /// </summary>
        public AmazonWorkspaceUpdateService(
            IAmazonClientFactory amazonClientFactory,
            IAmazonCoreService amazonCoreService,
            ICommunicationService communicationService,
            IAmazonCostOptimizerService amazonCostOptimizerService,
            IAmazonSupportService amazonSupportService,
            IAmazonWorkspaceAuthorisationService amazonWorkspaceAuthorisationService,
            IAmazonWorkspaceDetailsService amazonWorkspaceDetailsService,
            IAmazonWorkspaceImageService amazonWorkspaceImageService,
            IAmazonWorkspaceLifecycleService amazonWorkspaceLifecycleService,
            IAmazonServiceFactory amazonServiceFactory,
            IDbContextFactory<WsmContext> contextFactory,
            ILoggingService loggingService,
            ReportService reportService,
            Validators.WorkspaceIdProtection workspaceIdProtection,
            IActiveDirectoryService activeDirectoryService
        )
        {
            _amazonClientFactory = amazonClientFactory;
            _amazonCoreService = amazonCoreService;
            _amazonCostOptimizerService = amazonCostOptimizerService;
            _amazonSupportService = amazonSupportService;
            _amazonWorkspaceAuthorisationService = amazonWorkspaceAuthorisationService;
            _amazonWorkspaceDetailsService = amazonWorkspaceDetailsService;
            _amazonWorkspaceImageService = amazonWorkspaceImageService;
            _amazonWorkspaceLifecycleService = amazonWorkspaceLifecycleService;
            _amazonServiceFactory = amazonServiceFactory;
            _communicationService = communicationService;
            _contextFactory = contextFactory;
            _loggingService = loggingService;
            _reportService = reportService;
            _workspaceIdProtection = workspaceIdProtection;
            _activeDirectoryService = activeDirectoryService;
            MaxRetries = _amazonCoreService.GetRetries();
            Jitter = _amazonCoreService.GetJitter();
        }

        /// <summary>
        /// Reconciles database WorkSpace rows with AWS for each directory in the response, on the
        /// client's account and region. Rows whose WorkSpace AWS no longer lists are removed,
        /// existing rows are refreshed through DirectoryWorkSpaceBuilder.Update, and AWS WorkSpaces
        /// missing from the database are created. Each directory runs in its own context and try
        /// block, so a failure goes to the log file and the loop moves on to the next directory.
        /// </summary>
        public async Task BatchFullUpdateWorkSpaces(DescribeWorkspaceDirectoriesResponse directories,
            IAmazonWorkSpaces client, string account)
        {
            // Set when listing WorkSpaces exhausts its retries. It is never reset inside this
            // call, so once set it blocks deletions for every later directory in the same run.
            var retries = false;
            // The region name comes from the client's configured endpoint, so all directories in
            // the response are treated as belonging to that one region.
            var region = client.Config.RegionEndpoint.SystemName;
            var username = Environment.UserDomainName;
            _amazonCoreService.WriteToFile(
                $"Update WorkSpaces on account {account} -region {region} - {DateTime.Now.ToString()}");
            foreach (var awsDirectory in directories.Directories)
            {
                try
                {
                    // The context is scoped to one directory. Changes left pending by a failure
                    // there are discarded with it instead of being saved alongside the next
                    // directory.
                    await using var db = _contextFactory.CreateDbContext();
                    // Takes the first configuration row. If there is none, reading Forest below
                    // throws and the outer catch skips the directory.
                    var portalConfiguration = db.PortalConfiguration.FirstOrDefault();
                    var awsMasterAccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account);
                    var dbDirectoryAccount = db.DirectoryAccounts.FirstOrDefault(x =>
                        x.DirectoryId == awsDirectory.DirectoryId);
                    var dbDirectory = db.Directories.FirstOrDefault(x =>
                        x.AccountId == account && x.DirectoryId == awsDirectory.DirectoryId);
                    username = !portalConfiguration.Forest
                        ? portalConfiguration.NetBiosName
                        : (db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == awsDirectory.DirectoryId)?.NetBios
                           ?? "");
                    // Loads only the ID and username of each row, as a snapshot taken before any
                    // removal, for the deletion pass below.
                    var directoryUsers = db.DirectoryWorkspaces
                        .Where(x => x.DirectoryId == awsDirectory.DirectoryId)
                        .Select(x => new {x.WorkSpId, x.Username})
                        .ToList();
                    var amazonWorkspaces = new List<Workspace>();

                    try
                    {
                        // The strategy carries the account and region so that retries can be tied
                        // to them. MaxRetries is the static value read at construction.
                        var retryStrategy = new AmazonRetryStrategy(MaxRetries, _amazonCoreService, account, region);

                        // Call the new function to retrieve all workspaces
                        amazonWorkspaces = await 
                            new AmazonWorkspacesFacade(client, retryStrategy).GetAllWorkspacesAsync(awsDirectory.DirectoryId);
                    }
                    catch (Exception e) when (e.Message == "Max retries exceeded.")
                    {
                        // Only this exact message counts as retry exhaustion. The list stays
                        // empty, so the block below is skipped for this directory, and the flag
                        // then suppresses deletions in later directories. Any other exception is
                        // rethrown to the directory-level catch.
                        retries = true;
                    }
                    catch
                    {
                        throw;
                    }

                    // An empty result, whether from a failure or from a directory with no
                    // WorkSpaces, skips both deletion and creation. Database rows are therefore
                    // never removed on an empty listing.
                    if (amazonWorkspaces.Any())
                    {
                        var workspaceCount = amazonWorkspaces.Count;

                        foreach (var ew in directoryUsers)
                        {
                            // A row is dropped only when its WorkSpace ID is absent from the AWS
                            // listing and no retry exhaustion has been seen in this call. Example:
                            // the database holds ws-a and ws-b and AWS lists only ws-a, so ws-b is
                            // reported as deleted, removed, recorded as Removed and written to the
                            // log file.
                            if (!amazonWorkspaces.Any(x => x.WorkspaceId == ew.WorkSpId) && !retries)
                            {
                                _reportService.LogDeletion(ew.WorkSpId, ew.Username);
                                // The row is fetched again as a tracked entity because the
                                // snapshot above holds only projected values, which cannot be
                                // removed.
                                var workspace =
                                    db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == ew.WorkSpId);
                                db.DirectoryWorkspaces.Remove(workspace);
                                _reportService.LogCreation(workspace.WorkSpId, workspace.Username,
                                    WorkspaceHistoryAction.Removed);
                                _amazonCoreService.WriteToFile(
                                    $"AS2422 WorkSpace in db not found in enumerated list of Workspaces  {ew.WorkSpId} {DateTime.Now.ToString()}");
                            }
                        }

                        // Removals are saved together before the update pass, so the per-WorkSpace
                        // queries below no longer see them.
                        db.SaveChanges();

                        
                        foreach (var amazonWorkspace in amazonWorkspaces)
                        {
                            try
                            {
                                // A new builder is made for each AWS WorkSpace. Update and Create
                                // copy the AWS fields, the NetBIOS name, the registration code,
                                // the account and the region onto the entity.
                                var workspaceBuilder = new DirectoryWorkSpaceBuilder();
                                // More than one row can match one WorkSpace ID in a directory.
                                // Each matching row is updated and saved separately.
                                var dbUsers = db.DirectoryWorkspaces
                                    .Where(x => x.DirectoryId == awsDirectory.DirectoryId &&
                                                x.WorkSpId == amazonWorkspace.WorkspaceId).ToList();
                                if (dbUsers.Any())
                                    foreach (var dbUser in dbUsers)
                                    {
                                        workspaceBuilder.Update(dbUser, amazonWorkspace, portalConfiguration, username,
                                            awsDirectory.RegistrationCode, account, region);

                                        // AD details are pulled only for AD-integrated directory
                                        // accounts, using NETBIOS\awsUserName as the identity. A
                                        // non-integrated account is skipped without a message,
                                        // while a missing account is reported to both the log file
                                        // and the error log.
                                        if (dbDirectoryAccount != null && dbDirectoryAccount.ADIntegrated)
                                            _activeDirectoryService.UpdateFromADUser(portalConfiguration, dbUser,
                                                dbDirectoryAccount,
                                                awsDirectory.DirectoryName,
                                                $"{username}\\{amazonWorkspace.UserName}", awsDirectory.DirectoryId);
                                        else if (dbDirectoryAccount == null)
                                        {
                                            _amazonCoreService.WriteToFile(
                                                $"AWLS 177 Directory Account does not exist {awsDirectory.DirectoryId} {DateTime.Now.ToString()}");
                                            _loggingService.CreateErrorLog(
                                                $"Directory Account does not exist: {awsDirectory.DirectoryId}",
                                                "AmazonWorkspaceUpdateService", "BatchUpdateConnectionStatus",
                                                LoggingSeverity.Error);
                                        }

                                        // Saving per row means that if a later row of the same
                                        // WorkSpace fails, the earlier rows are already stored.
                                        db.SaveChanges();
                                    }
                                else
                                {
                                    // No row exists for this AWS WorkSpace, so one is built,
                                    // reported as Created and added before the AD refresh fills in
                                    // the user details.
                                    var dbdirectoryWorkspace = new DirectoryWorkspace();

                                    workspaceBuilder.Create(dbdirectoryWorkspace, amazonWorkspace,
                                        portalConfiguration,
                                        username, awsDirectory.RegistrationCode, account, region);

                                    _reportService.LogCreation(dbdirectoryWorkspace.WorkSpId,
                                        dbdirectoryWorkspace.Username,
                                        WorkspaceHistoryAction.Created);
                                    db.DirectoryWorkspaces.Add(dbdirectoryWorkspace);

                                    if (dbDirectoryAccount != null && dbDirectoryAccount.ADIntegrated)
                                        _activeDirectoryService.UpdateFromADUser(portalConfiguration,
                                            dbdirectoryWorkspace, dbDirectoryAccount, awsDirectory.DirectoryName,
                                            $"{username}\\{amazonWorkspace.UserName}", awsDirectory.DirectoryId);
                                    else if (dbDirectoryAccount == null)
                                    {
                                        _amazonCoreService.WriteToFile(
                                            $"AWLS 289 Directory Account does not exist {awsDirectory.DirectoryId} {DateTime.Now.ToString()}");
                                        _loggingService.CreateErrorLog(
                                            $"Directory Account does not exist: {awsDirectory.DirectoryId}",
                                            "AmazonWorkspaceUpdateService", "BatchUpdateConnectionStatus",
                                            LoggingSeverity.Error);
                                    }

                                    // The new row is saved at once, and its ID, update time and
                                    // state are written to the log file.
                                    db.SaveChanges();
                                    _amazonCoreService.WriteToFile(
                                        $"{dbdirectoryWorkspace.WorkSpId} | {dbdirectoryWorkspace.Updatetime.ToString()} | {dbdirectoryWorkspace.State}");
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure for one WorkSpace is logged and the loop continues
                                // with the next. Changes already saved for earlier WorkSpaces
                                // stay.
                                _amazonCoreService.WriteToFile(
                                    $"Error in AmazonService 2553 Directory {awsDirectory.DirectoryId} {e.Message}{DateTime.Now.ToString()}");
                                _loggingService.CreateErrorLog($"Error modifying: {amazonWorkspace.WorkspaceId}",
                                    "AmazonWorkspaceUpdateService", "BatchUpdateConnectionStatus",
                                    LoggingSeverity.Error, e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches anything else for this directory, including rethrown listing errors
                    // and a missing configuration, and carries on with the next directory.
                    _amazonCoreService.WriteToFile($"AS2560 {e.Message}{DateTime.Now.ToString()}");
                }
            }

            _amazonCoreService.WriteToFile(
                $"Update WorkSpaces Completed on account  {account} - {DateTime.Now.ToString()}");
        }

        /// <summary>
        /// Refreshes connection state for the WorkSpaces the named admin may see. The list is
        /// loaded once, then split by account and region and sent in groups of 25 to
        /// UpdateConnectionStatusForWorkspaces. That method builds the client itself and assumes a
        /// role for non-master accounts.
        /// </summary>
        public async Task BatchUpdateConnectionStatus(string username)
        {
            List<DirectoryWorkspace> workSpacesList;
            // The authorisation query runs in its own short context, which is disposed before the
            // AWS calls, so the listed entities are not tracked by the contexts used later. They
            // serve only as a source of IDs.
            await using (var db = _contextFactory.CreateDbContext())
            {
                workSpacesList = await _amazonWorkspaceAuthorisationService.WorkSpacesForAdmin(db, username);
            }

            // Accounts and regions come from the core service. Every region is tried for every
            // account, and pairs without matching WorkSpaces yield no chunks.
            var awsAccounts = await _amazonCoreService.GetAccounts();
            var regions = await _amazonCoreService.GetAwsRegions();
            foreach (var awsAccount in awsAccounts)
            {
                var master = awsAccount.MasterAccount;
                foreach (var region in regions)
                {
                    // Filters the admin's WorkSpaces by exact account ID and region name.
                    var ws = workSpacesList.Where(x => x.Account == awsAccount.AccountId && x.Region == region)
                        .ToList();
                    // A new context per account and region is shared by every chunk of that pair.
                    // The called method saves it after each chunk that returns statuses.
                    await using var ctx = _contextFactory.CreateDbContext();
                    var portalConfig = ctx.PortalConfiguration.FirstOrDefault();
                    // Chunk(25) keeps each connection-status request within the 25 WorkSpace IDs
                    // the API accepts. For example, 60 WorkSpaces become chunks of 25, 25 and 10.
                    foreach (var w in ws.Chunk(25))
                        await UpdateConnectionStatusForWorkspaces(master, w, awsAccount, region, ctx);
                }
            }
        }

        /// <summary>
        /// Refreshes connection state for every row whose Username matches exactly, one WorkSpace
        /// per call. The AWSAccount built here carries only AccountId, and master is passed as
        /// true, so no role is assumed and the process's default credentials are used whatever the
        /// account.
        /// </summary>
        public async Task BatchUpdateConnectionStatusForUsername(string username)
        {
            await using var ctx = _contextFactory.CreateDbContext();
            var portalConfig = ctx.PortalConfiguration.FirstOrDefault();
            var ws = ctx.DirectoryWorkspaces.Where(x => x.Username == username).ToList();

            foreach (var w in ws)
            {
                var awsAccount = new AWSAccount
                {
                    AccountId = w.Account
                };

                // Each call gets a one-item list and shares this method's context, which the
                // called method saves after each WorkSpace that returns a status.
                await UpdateConnectionStatusForWorkspaces(true, new List<DirectoryWorkspace> { w }, awsAccount, w.Region,
                    ctx);
            }
        }

        /// <summary>
        /// Scheduled connection refresh for one account. It loads the account's rows, resolves the
        /// account record, and for each region asks AWS for connection status in groups of 25
        /// through a factory-built client. Matching rows get LastConnect, UnusedDays,
        /// ConnectionState and Updatetime. Unlike UpdateConnectionStatusForWorkspaces, it sets
        /// Updatetime on every matched row even when nothing changed.
        /// </summary>
        public async Task BatchUpdateConnectionStatusForAccount(string account)
        {
            var wsl = new List<DirectoryWorkspace>();
            // The rows come from a context that WorkSpacesForSchedule disposes, so they are used
            // here only for their account, region and IDs.
            wsl = WorkSpacesForSchedule(account);
            var awsAccount = _amazonCoreService.GetAccountforWs(account);
            // An account the core service cannot resolve ends the method before any AWS call.
            if (awsAccount == null)
                return;
            var regions = await _amazonCoreService.GetAwsRegions();
            foreach (var region in regions)
            {
                var ws = wsl.Where(x => x.Account == awsAccount.AccountId && x.Region == region)
                    .ToList();
                await using var ctx = _contextFactory.CreateDbContext();
                var portalConfig = ctx.PortalConfiguration.FirstOrDefault();

                foreach (var workSpaces in ws.Chunk(25))
                    try
                    {
                        // If client creation fails, the outer empty catch drops that chunk without
                        // any log entry. The inner catch handles only the status call and the row
                        // updates.
                        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                        try
                        {
                            var ids = workSpaces.Select(x => x.WorkSpId).ToList();
                            var request = new DescribeWorkspacesRequest
                            {
                                WorkspaceIds = ids
                            };
                            // The details service returns the connection statuses for the IDs in
                            // the chunk. An empty result skips both the updates and the save.
                            var connectionStatuses = await
                                _amazonWorkspaceDetailsService.GetConnectionStatus(ids, client);
                            if (connectionStatuses.Any())
                            {
                                foreach (var connection in connectionStatuses)
                                {
                                    // Rows are looked up again in this context by WorkSpace ID so
                                    // that the changes are tracked and saved.
                                    var awsWorkspace =
                                        ctx.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == connection.WorkspaceId);
                                    if (awsWorkspace != null)
                                    {
                                        if (connection.LastKnownUserConnectionTimestamp != null)
                                        {
                                            // A year of 1 means AWS returned the default DateTime.
                                            // That value is ignored, and LastConnect and
                                            // UnusedDays keep their stored values.
                                            if (connection.LastKnownUserConnectionTimestamp.Value.Year != 1)
                                            {
                                                awsWorkspace.LastConnect =
                                                    connection.LastKnownUserConnectionTimestamp != new DateTime(1, 1, 1, 0, 0,
                                                        0)
                                                        ? connection.LastKnownUserConnectionTimestamp
                                                        : null;

                                                if (awsWorkspace.LastConnect != null && awsWorkspace.SecondaryWorkSpace == false)
                                                {
                                                    // Counts whole days since the last connection. For
                                                    // example, a connection 10 days and 5 hours before
                                                    // now gives 10. Secondary WorkSpaces keep their
                                                    // stored UnusedDays.
                                                    awsWorkspace.UnusedDays = (DateTime.UtcNow - awsWorkspace.LastConnect.Value).Days;
                                                }
                                            }
                                        }

                                        // ConnectionState and Updatetime are written for every
                                        // matched row, whether or not a timestamp came back.
                                        awsWorkspace.ConnectionState = connection.ConnectionState;
                                        awsWorkspace.Updatetime = DateTime.Now;
                                    }
                                }

                                // Saved once per chunk, and only when AWS returned at least one
                                // status.
                                ctx.SaveChanges();
                            }
                        }
                        catch (Exception e)
                        {
                            // Failures in a chunk go to both the error log and the log file, and
                            // the next chunk still runs.
                            _loggingService.CreateErrorLog($"Error fetching connection status: {e.Message}",
                                "AmazonWorkspaceUpdateService", "BatchUpdateConnectionStatus", LoggingSeverity.Error, e);
                            _amazonCoreService.WriteToFile("AS7247 AWS API Not accepting requests AmazonServices " + e.Message + " " + DateTime.Now.ToString());
                        }
                    }
                    catch
                    {
                    }
            }
        }

        /// <summary>
        /// Lighter refresh of the admin's WorkSpaces. For each account, credentials are assumed
        /// once for non-master accounts. Then, for each region, the matching rows are described in
        /// groups of 25. Each result is copied onto its row by UpdateWorkspaceInfo, or handed to
        /// the support service when AWS no longer returns it.
        /// </summary>
        public async Task BatchUpdateWorkSpaces(string username)
        {
            var adminWorkspaceList = await _amazonWorkspaceAuthorisationService.WorkSpacesForAdmin(username);

            var awsAccounts = await _amazonCoreService.GetAccounts();
            var regions = await _amazonCoreService.GetAwsRegions();
            foreach (var account in awsAccounts)
            {
                var isMasterAccount = account.MasterAccount;
                // Role credentials are fetched once per account and reused for every region.
                // Master accounts use the default credentials, and a failure to assume the role is
                // not caught here.
                var accountCreds = isMasterAccount
                    ? null
                    : await _amazonCoreService.AssumeRole(account.AccountId, account.RoleToAssum);
                foreach (var region in regions)
                {
                    var ws = adminWorkspaceList.Where(x => x.Account == account.AccountId && x.Region == region)
                        .ToList();
                    // Regions without any of the admin's WorkSpaces create no client.
                    if (ws.Any())
                    {
                        // This configuration turns ThrottleRetries off, whereas
                        // UpdateConnectionStatusForWorkspaces turns it on. Both allow five error
                        // retries.
                        var clientConfig = new AmazonWorkSpacesConfig
                        {
                            ThrottleRetries = false,
                            MaxErrorRetry = 5,
                            RegionEndpoint = RegionEndpoint.GetBySystemName(region)
                        };
                        AmazonWorkSpacesClient client;
                        if (isMasterAccount)
                            client = new AmazonWorkSpacesClient(clientConfig);

                        else
                            client = new AmazonWorkSpacesClient(accountCreds, clientConfig);


                        // One context serves every batch of the region and is saved after each
                        // batch. Changes already applied in a batch that then fails stay tracked
                        // and are saved with the next batch of the same region.
                        using (var db = _contextFactory.CreateDbContext())
                        {
                            foreach (var batch in ws.Chunk(25))
                            {
                                var workspaceIds = batch.Select(x => x.WorkSpId).ToList();

                                try
                                {
                                    var request = new DescribeWorkspacesRequest
                                    {
                                        WorkspaceIds = workspaceIds
                                    };

                                    // A single DescribeWorkspaces call per batch. Its 25-ID limit
                                    // matches the chunk size.
                                    var describeWorkspacesResponse = await client.DescribeWorkspacesAsync(request);
                                    
                                    // A non-OK status skips the batch with a warning log and no
                                    // changes. A null Workspaces list is skipped the same way,
                                    // without a log.
                                    if (describeWorkspacesResponse.HttpStatusCode != HttpStatusCode.OK)
                                    {
                                        _loggingService.CreateErrorLog("Bad Request when describing workspaces", "AmazonWorkSpaceUpdateService", "BatchUpdateWorkSpaces", LoggingSeverity.Warning);
                                        continue;
                                    }
                                    
                                    if (describeWorkspacesResponse.Workspaces == null)
                                        continue;

                                    // The loop runs over the requested IDs rather than the
                                    // response. That is what lets IDs missing from the response be
                                    // detected and passed to HandleWorkspaceNotFound with this
                                    // context.
                                    foreach (var workspaceId in workspaceIds)
                                    {
                                        var amazonWorkspace = describeWorkspacesResponse.Workspaces.FirstOrDefault(x =>
                                            x.WorkspaceId == workspaceId);

                                        if (amazonWorkspace == null)
                                        {
                                            await _amazonSupportService.HandleWorkspaceNotFound(db, workspaceId);
                                        }
                                        else
                                        {
                                            await UpdateWorkspaceInfo(db, amazonWorkspace, account.AccountId);
                                        }
                                    }

                                    // UpdateWorkspaceInfo and the support service only change
                                    // tracked entities, so this save persists the whole batch.
                                    await db.SaveChangesAsync();
                                }
                                catch (Exception e)
                                {
                                    _loggingService.CreateErrorLog(e.Message, "AmazonWorkSpaceUpdateService", "BatchUpdateWorkSpaces", LoggingSeverity.Error, e);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same per-user pattern as BatchUpdateConnectionStatusForUsername, but for WorkSpace
        /// details. It makes one UpdateWorkSpaces call per row with only AccountId filled, and all
        /// calls share this method's context.
        /// </summary>
        public async Task BatchUpdateWorkSpacesForUsername(string username)
        {
            await using var ctx = _contextFactory.CreateDbContext();
            var portalConfig = ctx.PortalConfiguration.FirstOrDefault();
            var ws = ctx.DirectoryWorkspaces.Where(x => x.Username == username).ToList();

            foreach (var w in ws)
            {
                var awsAccount = new AWSAccount
                {
                    AccountId = w.Account
                };

                await UpdateWorkSpaces(true, new List<DirectoryWorkspace> { w }, awsAccount, w.Region, ctx);
            }
        }

        /// <summary>
        /// For each account and region, refreshes images and bundles, then syncs directories when
        /// AWS returns any. The whole loop sits in one try block, so the first exception, for
        /// example from client creation, ends the run for all remaining accounts and regions and is
        /// logged once.
        /// </summary>
        public async Task UpdateDirectoriesAndBundles(CancellationToken cancellationToken)
        {
            try
            {
                var regions = await _amazonCoreService.GetAwsRegions();
                var awsAccounts = await _amazonCoreService.GetAccounts();
                foreach (var amazonAccount in awsAccounts)
                foreach (var region in regions)
                {
                    var client = await _amazonClientFactory.CreateWorkSpacesClient(amazonAccount.AccountId, region);
                    // Calls the overload that takes a client, which catches its own errors, so a
                    // bundle failure does not stop the directory sync that follows.
                    await UpdateAwsBundles(client, amazonAccount.AccountId, cancellationToken);
                    var awsDirectories = await _amazonWorkspaceDetailsService.GetAwsDirectories(client, amazonAccount.AccountId, region);
                    // UpdateDirectories is synchronous and saves through its own context.
                    if (awsDirectories.Directories != null && awsDirectories.Directories.Any())
                        UpdateDirectories(awsDirectories, region, amazonAccount.AccountId);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Error Performing Update Directories And Bundles: {e.Message}",
                    "AmazonWorkSpaceUpdateService", "UpdateDirectoriesAndBundles", LoggingSeverity.Error, e);
            }
        }
     
        /// <summary>
        /// Runs the full directory reconciliation on each account and region whose directory list
        /// is not null, then refreshes connection status for the admin's WorkSpaces. An exception
        /// anywhere skips the remaining pairs and the status refresh. The method returns true
        /// whether or not an error was caught and logged.
        /// </summary>
        public async Task<bool> FullUpdateWorkSpaces(string username)
        {
            try
            {
                var regions = await _amazonCoreService.GetAwsRegions();
                var awsAccounts = await _amazonCoreService.GetAccounts();
                foreach (var amazonAccount in awsAccounts)
                foreach (var region in regions)
                {
                    var client = await _amazonClientFactory.CreateWorkSpacesClient(amazonAccount.AccountId, region);
                    var awsDirectories = await 
                        _amazonWorkspaceDetailsService.GetAwsDirectories(client, amazonAccount.AccountId, region);
                    // Unlike UpdateDirectoriesAndBundles, an empty but non-null directory list
                    // still calls BatchFullUpdateWorkSpaces, whose loop then does nothing.
                    if (awsDirectories.Directories != null)
                        await BatchFullUpdateWorkSpaces(awsDirectories, client, amazonAccount.AccountId);
                }

                // Runs only after every account and region has been reconciled, so status updates
                // reach rows created in this pass.
                await BatchUpdateConnectionStatus(username);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Error Performing full update: {e.Message}",
                    "AmazonWorkSpaceUpdateService", "FullUpdateWorkSpaces", LoggingSeverity.Error, e);
            }

            return true;
        }

        /// <summary>
        /// Builds a ServiceQuotaMetric for each account, region and compute group, holding the
        /// WorkSpaces quota limit and the count still free, and upserts it into the table. It then
        /// returns every stored metric sorted by account, region and compute type. Errors are
        /// caught at compute-group, region, account and whole-call level, and the outermost catch
        /// returns an empty list.
        /// </summary>
        public async Task<List<ServiceQuotaMetric>> GetWorkspaceLimits()
        {
            try
            {
                await using var db = _contextFactory.CreateDbContext();
                // The account and region rows are only read, so they are loaded without tracking.
                // The same context tracks the metrics written below.
                var accounts = await db.AWSAccounts.AsNoTracking().ToListAsync();
                var regions = await db.Regions.AsNoTracking().ToListAsync();

                foreach (var account in accounts)
                {
                    try
                    {
                        foreach (var region in regions)
                        {
                            try
                            {
                                // Quota clients are made per account and region by the factory. A
                                // null client skips the region without logging.
                                var serviceQuotasClient = await _amazonClientFactory.CreateServiceQuotasClient(account.AccountId, region.SystemName);
                                if (serviceQuotasClient == null)
                                    continue;

                                // Asks only for quotas of the workspaces service code. The filter
                                // below checks the code again, ignoring case.
                                var request = new ListServiceQuotasRequest
                                {
                                    ServiceCode = "workspaces"
                                };

                                var quotas = new List<Amazon.ServiceQuotas.Model.ServiceQuota>();
                                // The paginator follows page tokens until every quota page is
                                // read. Pages with no quotas are ignored.
                                var paginator = serviceQuotasClient.Paginators.ListServiceQuotas(request);

                                await foreach (var response in paginator.Responses)
                                {
                                    if (response.Quotas != null && response.Quotas.Count > 0)
                                    {
                                        quotas.AddRange(response.Quotas);
                                    }
                                }

                                // Keeps only quotas whose service code is workspaces, ignoring
                                // case, and that have a name, since the matching below is by name.
                                var workspaceQuotas = quotas
                                    .Where(x => string.Equals(x.ServiceCode, "workspaces", StringComparison.OrdinalIgnoreCase))
                                    .Where(x => !string.IsNullOrWhiteSpace(x.QuotaName))
                                    .ToList();

                                // The six group definitions are rebuilt for each account and
                                // region so that their count expressions capture that pair.
                                var quotaConfigs = BuildQuotaConfigurations(account.AccountId, region.SystemName);
                                // Loaded once per account and region. New metrics are appended to
                                // this list, so a second group with the same compute type in one
                                // pass would update the new metric rather than insert another.
                                var existingMetrics = await db.ServiceQuotaMetrics
                                    .Where(x => x.Account == account.AccountId && x.Region == region.SystemName)
                                    .ToListAsync();

                                foreach (var quotaConfig in quotaConfigs)
                                {
                                    try
                                    {
                                        // A group whose quota names are not found, or whose quota
                                        // has no value, is skipped and leaves any stored metric
                                        // unchanged.
                                        var quota = FindQuota(workspaceQuotas, quotaConfig.QuotaNames);
                                        if (quota == null || !quota.Value.HasValue)
                                            continue;

                                        // Usage counts database rows, not AWS resources, using the
                                        // group's expression translated to SQL. The result is only
                                        // as current as the stored rows.
                                        var used = await db.DirectoryWorkspaces
                                            .CountAsync(quotaConfig.WorkspaceCondition);
                                        // The limit is floored and free capacity never goes below
                                        // zero. Example: a quota of 50.0 with 53 matching rows
                                        // gives QuotaLimit 50 and QuotaFree 0, and with 20 rows it
                                        // gives 30.
                                        var allocation = Convert.ToInt32(Math.Floor(quota.Value.Value));
                                        var available = Math.Max(0, allocation - used);

                                        // Existing metrics are matched on compute type, ignoring
                                        // case.
                                        var workspaceQuota = existingMetrics.FirstOrDefault(x =>
                                            string.Equals(x.ComputeType, quotaConfig.ComputeTypeName,
                                                StringComparison.OrdinalIgnoreCase));

                                        if (workspaceQuota == null)
                                        {
                                            // A first sighting of this compute type in this
                                            // account and region creates the metric row.
                                            var quotaDetails = new ServiceQuotaMetric
                                            {
                                                Account = account.AccountId,
                                                Region = region.SystemName,
                                                ComputeType = quotaConfig.ComputeTypeName,
                                                QuotaLimit = allocation,
                                                QuotaFree = available
                                            };

                                            await db.ServiceQuotaMetrics.AddAsync(quotaDetails);
                                            existingMetrics.Add(quotaDetails);
                                        }
                                        else
                                        {
                                            workspaceQuota.QuotaLimit = allocation;
                                            workspaceQuota.QuotaFree = available;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _amazonCoreService.WriteToFile(
                                            $"AS1478 Service Quotas ({quotaConfig.ComputeTypeName}) for account: {account.AccountId} in region: {region.SystemName} Error: {e.Message} {DateTime.Now}");
                                        _loggingService.CreateErrorLog(
                                            $"Error getting quotas for {account.AccountId}/{region.SystemName} ({quotaConfig.ComputeTypeName}): {e.Message}",
                                            "AmazonWorkSpaceUpdateService",
                                            "GetWorkspaceLimits",
                                            LoggingSeverity.Error,
                                            e);
                                    }
                                }

                                // Saved once per region after all groups, so a failure in one
                                // group does not stop the others being stored.
                                await db.SaveChangesAsync();
                            }
                            catch (Exception e)
                            {
                                _amazonCoreService.WriteToFile(
                                    $"AS1478 Service Quotas for account: {account.AccountId} in region: {region.SystemName} Error: {e.Message} {DateTime.Now}");
                                _loggingService.CreateErrorLog(
                                    $"Error getting quotas for {account.AccountId}/{region.SystemName}: {e.Message}",
                                    "AmazonWorkSpaceUpdateService",
                                    "GetWorkspaceLimits",
                                    LoggingSeverity.Error,
                                    e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _loggingService.CreateErrorLog($"Error processing account {account.AccountId}: {e.Message}", "AmazonWorkSpaceUpdateService",
                            "GetWorkspaceLimits", LoggingSeverity.Warning, e);
                    }
                }

                // Returns every stored metric, including those for accounts or regions that failed
                // or were skipped in this run.
                return await db.ServiceQuotaMetrics
                    .AsNoTracking()
                    .OrderBy(x => x.Account)
                    .ThenBy(x => x.Region)
                    .ThenBy(x => x.ComputeType)
                    .ToListAsync();
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile(
                    $"AS1474 Unable to fetch service quotas. Error: {e.Message}. {DateTime.Now}");
                _loggingService.CreateErrorLog($"Error getting quotas: {e.Message}",
                    "AmazonWorkSpaceUpdateService", "GetWorkspaceLimits", LoggingSeverity.Error, e);
                return new List<ServiceQuotaMetric>();
            }
        }

        /// <summary>
        /// Returns the six quota groups for one account and region. Each group lists the quota
        /// names to look for in priority order, the compute-type label stored on the metric, and an
        /// expression that counts the database rows using that quota. The first group counts VALUE,
        /// STANDARD, PERFORMANCE, POWER and POWERPRO together under STANDARD. The STANDBY group
        /// counts rows flagged as secondary WorkSpaces whatever their compute type, so such a row
        /// is also counted in its compute-type group.
        /// </summary>
        private static List<QuotaConfiguration> BuildQuotaConfigurations(string accountId, string regionName)
        {
            try
            {
                return new List<QuotaConfiguration>
                {
                    new()
                    {
                        // The accountId and regionName captured in each expression become query
                        // parameters when CountAsync translates it.
                        QuotaNames = new[] { "WorkSpaces" },
                        ComputeTypeName = "STANDARD",
                        WorkspaceCondition = x =>
                            x.Account == accountId &&
                            x.Region == regionName &&
                            (x.ComputeTypeName == "VALUE" ||
                             x.ComputeTypeName == "STANDARD" ||
                             x.ComputeTypeName == "PERFORMANCE" ||
                             x.ComputeTypeName == "POWER" ||
                             x.ComputeTypeName == "POWERPRO")
                    },
                    new()
                    {
                        QuotaNames = new[] { "Graphics.g4dn WorkSpaces", "Graphics WorkSpaces" },
                        ComputeTypeName = "GRAPHICS",
                        WorkspaceCondition = x =>
                            x.Account == accountId &&
                            x.Region == regionName &&
                            x.ComputeTypeName == "GRAPHICS"
                    },
                    new()
                    {
                        QuotaNames = new[] { "GraphicsPro.g4dn WorkSpaces", "GraphicsPro WorkSpaces" },
                        ComputeTypeName = "GRAPHICSPRO",
                        WorkspaceCondition = x =>
                            x.Account == accountId &&
                            x.Region == regionName &&
                            x.ComputeTypeName == "GRAPHICSPRO"
                    },
                    new()
                    {
                        QuotaNames = new[] { "GeneralPurpose 4xlarge streaming instances for WorkSpaces" },
                        ComputeTypeName = "GENERALPURPOSE_4XLARGE",
                        WorkspaceCondition = x =>
                            x.Account == accountId &&
                            x.Region == regionName &&
                            x.ComputeTypeName == "GENERALPURPOSE_4XLARGE"
                    },
                    new()
                    {
                        QuotaNames = new[] { "GeneralPurpose 8xlarge streaming instances for WorkSpaces" },
                        ComputeTypeName = "GENERALPURPOSE_8XLARGE",
                        WorkspaceCondition = x =>
                            x.Account == accountId &&
                            x.Region == regionName &&
                            x.ComputeTypeName == "GENERALPURPOSE_8XLARGE"
                    },
                    new()
                    {
                        QuotaNames = new[] { "Standby WorkSpaces" },
                        ComputeTypeName = "STANDBY",
                        WorkspaceCondition = x =>
                            x.Account == accountId &&
                            x.Region == regionName &&
                            x.SecondaryWorkSpace
                    }
                };
            }
            catch (Exception ex)
            {
                // Wraps any failure with the account and region, so the caller's log names them.
                throw new Exception(
                    $"Error building quota configurations for account: {accountId}, region: {regionName}. {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Tries the names in the given order and returns the first quota whose name matches,
        /// ignoring case. A name earlier in the list wins even if a later one also exists: with
        /// both "Graphics.g4dn WorkSpaces" and "Graphics WorkSpaces" present, GRAPHICS uses the
        /// g4dn quota. Returns null when nothing matches or the name list is empty.
        /// </summary>
        private static Amazon.ServiceQuotas.Model.ServiceQuota FindQuota(
            IEnumerable<Amazon.ServiceQuotas.Model.ServiceQuota> quotas,
            IEnumerable<string> quotaNames)
        {
            foreach (var quotaName in quotaNames)
            {
                var quota = quotas.FirstOrDefault(x =>
                    string.Equals(x.QuotaName, quotaName, StringComparison.OrdinalIgnoreCase));

                if (quota != null)
                    return quota;
            }

            return null;
        }

        /// <summary>
        /// Describes one quota group: the label written to ServiceQuotaMetric.ComputeType, the
        /// quota names FindQuota tries, and a row filter kept as an expression tree so that
        /// CountAsync can run it in the database.
        /// </summary>
        private sealed class QuotaConfiguration
        {
            public string ComputeTypeName { get; set; }
            public Expression<Func<DirectoryWorkspace, bool>> WorkspaceCondition { get; set; }
            /// <summary>
            /// Defaults to an empty array, so FindQuota returns null rather than failing when no
            /// names are set.
            /// </summary>
            public string[] QuotaNames { get; set; } = Array.Empty<string>();
        }
        

        /// <summary>
        /// Deletes bundle rows whose account is no longer in AWSAccounts or whose region is no
        /// longer in Regions, using one query and one save.
        /// </summary>
        private async Task RemoveOrphanedBundles()
        {
            await using var db = _contextFactory.CreateDbContext();
            var bundles = await db.Bundles.Where(bundle =>
                !db.AWSAccounts.Any(account => account.AccountId == bundle.AccountId) ||
                !db.Regions.Any(region => region.SystemName == bundle.Region)).ToListAsync();

            db.Bundles.RemoveRange(bundles);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Scheduled bundle refresh. It clears orphaned bundles first, then refreshes images and
        /// bundles for each account and region. One try block covers the loop, so an exception from
        /// client creation stops the remaining pairs and is logged once.
        /// </summary>
        public async Task UpdateAwsBundles(CancellationToken cancellationToken)
        {
            try
            {
                var regions = await _amazonCoreService.GetAwsRegions();
                var awsAccounts = await _amazonCoreService.GetAccounts();
                
                //Remove Deleted Bundles
                await RemoveOrphanedBundles();
                
                foreach (var account in awsAccounts)
                foreach (var region in regions)
                {
                    // A client is created for each account and region. The overload called next
                    // reads the region back from the client's configuration.
                    var client = await _amazonClientFactory.CreateWorkSpacesClient(account.AccountId, region);
                    await UpdateAwsBundles(client, account.AccountId, cancellationToken);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Error updating bundles {e}",
                    "AmazonWorkspaceUpdateService", "UpdateAwsBundles", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Refreshes images, then syncs the Bundle rows for the client's region and the given
        /// account with what AWS lists, optionally adding the master account's default bundles.
        /// Image failures are logged and do not stop the bundle sync.
        /// </summary>
        public async Task UpdateAwsBundles(IAmazonWorkSpaces client, string accountid,
            CancellationToken cancellationToken)
        {
            var region = client.Config.RegionEndpoint.SystemName;
            _amazonCoreService.WriteToFile("Updating Bundles " + DateTime.Now.ToString());


            try
            {
                _amazonCoreService.WriteToFile("Updating Images " + DateTime.Now.ToString());
                // Image refresh runs before the bundle sync, so the BYOL checks below see the
                // images just fetched.
                await _amazonWorkspaceDetailsService.GetImagesFromAccount(client, accountid,
                    region);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog("Error updating Bundles", "AmazonWorkSpacesUpdateService",
                    "UpdateAwsBundles", LoggingSeverity.Error, e);
            }

            try
            {
                await using var db = _contextFactory.CreateDbContext();
                // Snapshot of the bundles stored for this account and region, used to find the
                // ones AWS no longer lists.
                var existingBundles = db.Bundles.Where(x =>
                    x.Region == client.Config.RegionEndpoint.SystemName && x.AccountId == accountid).ToList();
                var awsMasterAccount = db.AWSAccounts.FirstOrDefault(x => x.MasterAccount);
                // The first configuration row; its AwsBundles flag decides whether default bundles
                // are merged in.
                var configuration = db.PortalConfiguration.FirstOrDefault();
                var request = new DescribeWorkspaceBundlesRequest();
                var response = new DescribeWorkspaceBundlesResponse();
                var fetchedBundles = new List<WorkspaceBundle>();
                try
                {
                    var paginator = client.Paginators.DescribeWorkspaceBundles(request);
                    // A null Bundles enumerable returns early, and the enclosing using still
                    // disposes the context.
                    if (paginator.Bundles == null) return;

                    await foreach (var bundle in paginator.Bundles)
                        fetchedBundles.Add(bundle);

                    //fetch default bundles from master account

                    if (configuration.AwsBundles)
                    {
                        // When the configuration's AwsBundles flag is set, the master account's
                        // default bundles for this region join the fetched list, so they are
                        // neither deleted nor skipped below. A null configuration or master
                        // account throws to the catch that logs this account and region.
                        var defaultBundles = await _amazonWorkspaceDetailsService.GetDefaultBundles(awsMasterAccount.AccountId,
                            client.Config.RegionEndpoint.SystemName);
                        fetchedBundles.AddRange(defaultBundles);
                    }


                    // Each stored bundle missing from the combined list is removed and saved on
                    // its own.
                    foreach (var existingBundle in existingBundles)
                        if (!fetchedBundles.Where(x => x.BundleId == existingBundle.BundleId).Any())
                        {
                            var bundle = db.Bundles.FirstOrDefault(x =>
                                x.BundleId == existingBundle.BundleId && x.Region == region &&
                                x.AccountId == accountid);
                            db.Bundles.Remove(bundle);
                            db.SaveChanges();
                        }

                    // Each fetched bundle is inserted or updated in its own try block, so one bad
                    // bundle is only written to the log file and the rest continue.
                    foreach (var bundle in fetchedBundles)
                        try
                        {
                            // Existence is checked by bundle ID, region and account together.
                            if (!db.Bundles.Where(x =>
                                        x.BundleId == bundle.BundleId && x.Region == region &&
                                        x.AccountId == accountid)
                                    .Any())
                            {
                                // New rows take the compute type name, the storage capacities and
                                // the owner from AWS, and are stamped with the current local time.
                                var newBundle = new Bundle
                                {
                                    BundleId = bundle.BundleId,
                                    ComputeType = (string?)bundle.ComputeType.Name,
                                    Description = bundle.Description,
                                    Name = bundle.Name,
                                    Owner = bundle.Owner,
                                    UpdateTime = DateTime.Now,
                                    Region = client.Config.RegionEndpoint.SystemName,
                                    ImageId = bundle.ImageId,
                                    LastUpdated = bundle.LastUpdatedTime,
                                    RootStorage = bundle.RootStorage.Capacity,
                                    UserStorage = bundle.UserStorage.Capacity,
                                    AccountId = accountid
                                };

                                // An empty description falls back to the bundle's name, both here
                                // and on update.
                                if (string.IsNullOrEmpty(bundle.Description)) newBundle.Description = bundle.Name;
                                db.Bundles.Add(newBundle);
                                db.SaveChanges();
                            }
                            else
                            {
                                // The update path looks the row up by BundleId alone, then
                                // refreshes the image, the times, the description and the BYOL
                                // flag.
                                var exists = db.Bundles.FirstOrDefault(x => x.BundleId == bundle.BundleId);
                                exists.ImageId = bundle.ImageId;
                                exists.UpdateTime = DateTime.Now;
                                exists.LastUpdated = bundle.LastUpdatedTime;
                                exists.Description = string.IsNullOrEmpty(bundle.Description)
                                    ? bundle.Name
                                    : bundle.Description;
                                // BYOL is recomputed from the bundle's image on every refresh.
                                // Only a true result is passed on to SetWorkSpaceByol, so a bundle
                                // that stops being BYOL changes only this row.
                                exists.Byol = await _amazonWorkspaceImageService.CheckImageIsByol(bundle.BundleId,
                                    bundle.ImageId, accountid, region);
                                if (exists.Byol)
                                    await _amazonWorkspaceDetailsService.SetWorkSpaceByol(bundle.BundleId,
                                        exists.Byol, cancellationToken);
                                db.SaveChanges();
                            }
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile("AS7237 Error Updating Bundles " + e.Message + " " +
                                                           DateTime.Now.ToString());
                        }
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog($"Error updating bundles for {accountid} - {region}: {e.Message}",
                        "AmazonWorkspaceUpdateService", "UpdateAwsBundles", LoggingSeverity.Error, e);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Error updating bundles for {accountid} - {region}: {e.Message}",
                    "AmazonWorkspaceUpdateService", "UpdateAwsBundles", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Loads charge data, then imports cost-optimizer files from S3 for each directory whose
        /// account has CostOptimizer set. The import uses an S3 client for the master account in
        /// the portal's configured region. Directory IDs that start with "wsd-" are left out of the
        /// import.
        /// </summary>
        public async Task UpdateChargeDataAsync()
        {
            try
            {
                await using var db = _contextFactory.CreateDbContext();
                // Accounts and regions are loaded from the database here rather than through the
                // core service. The regions list is not used further below.
                var awsAccounts = await db.AWSAccounts.ToListAsync();
                var regions = await db.Regions.ToListAsync();
                var awsMasterAccount = db.AWSAccounts.FirstOrDefault(x => x.MasterAccount);
                var configuration = db.PortalConfiguration.FirstOrDefault();
                var directories = db.Directories.Where(x => !x.DirectoryId.StartsWith("wsd-")).ToList();

                // Charge data is fetched once, sharing this context, before the per-directory
                // imports.
                await _amazonCostOptimizerService.GetChargeData(db);
                if (directories.Any())
                    foreach (var directory in directories)
                        try
                        {
                            // A directory whose account is not in AWSAccounts makes amazonAccount
                            // null. The property read then throws and is handled by the
                            // per-directory catch, which writes the directory alias to the log
                            // file.
                            var amazonAccount = awsAccounts.FirstOrDefault(x => x.AccountId == directory.AccountId);

                            if (amazonAccount.CostOptimizer)
                            {
                                // The S3 client is created per directory from the master account,
                                // whatever the directory's own account.
                                var s3Client =
                                    await _amazonClientFactory.CreateS3Client(awsMasterAccount.AccountId,
                                        configuration.Region);
                                // Passes the directory's ID, region and account so the import can
                                // place the file data, along with this context for its writes.
                                await _amazonCostOptimizerService.ImportCostOptimiserDataFromS3(s3Client,
                                    directory.DirectoryId, directory.DirectoryRegion, directory.AccountId, db);
                            }
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile("Error Reading Cost Optimizer File for " +
                                                           directory.DirectoryAlias + " " + e.Message + " " +
                                                           DateTime.Now.ToString());
                        }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonWorkspaceService", nameof(UpdateChargeDataAsync),
                    LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Reads connection status for a group of WorkSpaces from AWS and applies it to the
        /// matching rows in the caller's context. Updatetime moves only when UnusedDays or
        /// ConnectionState actually changed. For non-master accounts the client is rebuilt with
        /// assumed-role credentials. Any failure, including role assumption, is logged, and the
        /// call saves nothing.
        /// </summary>
        public async Task UpdateConnectionStatusForWorkspaces(bool master,
            IEnumerable<DirectoryWorkspace> ws,
            AWSAccount awsAccount, string region, WsmContext ctx)
        {
            try
            {
                // Throttle retries are on here, unlike in BatchUpdateWorkSpaces. The region string
                // is resolved with RegionEndpoint.GetBySystemName.
                var clientConfig = new AmazonWorkSpacesConfig
                {
                    ThrottleRetries = true,
                    MaxErrorRetry = 5,
                    RegionEndpoint = RegionEndpoint.GetBySystemName(region)
                };
                // A default-credential client is built first and replaced for non-master accounts.
                var client = new AmazonWorkSpacesClient(clientConfig);
                if (!master)
                {
                    var credentials = await _amazonCoreService.AssumeRole(awsAccount.AccountId,
                        awsAccount.RoleToAssum);
                    client = new AmazonWorkSpacesClient(credentials, clientConfig);
                }

                var ids = ws.Select(x => x.WorkSpId).ToList();
                var request = new DescribeWorkspacesRequest
                {
                    WorkspaceIds = ids
                };

                var connectionStatuses = await
                    _amazonWorkspaceDetailsService.GetConnectionStatus(ids, client);
                // No statuses means no row changes and no save.
                if (connectionStatuses.Any())
                {
                    foreach (var connection in connectionStatuses)
                    {
                        // Tracks whether UnusedDays or ConnectionState changed for this row.
                        // Updatetime moves only then.
                        var hasChanged = false;
                        var awsWorkspace =
                            await ctx.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == connection.WorkspaceId);
                        if (awsWorkspace != null)
                        {
                            if (connection.LastKnownUserConnectionTimestamp != null)
                            {
                                // A year of 1 marks the default DateTime, which is ignored,
                                // leaving LastConnect and UnusedDays as stored.
                                if (connection.LastKnownUserConnectionTimestamp.Value.Year != 1)
                                {
                                    awsWorkspace.LastConnect =
                                        connection.LastKnownUserConnectionTimestamp != new DateTime(1, 1, 1, 0, 0, 0)
                                            ? connection.LastKnownUserConnectionTimestamp
                                            : null;

                                    if (awsWorkspace.LastConnect != null && awsWorkspace.SecondaryWorkSpace == false)
                                    {
                                        // Example: a LastConnect 3 days and 20 hours before UtcNow
                                        // gives 3, and if UnusedDays is already 3 nothing is
                                        // flagged.
                                        var newUnusedDays = (DateTime.UtcNow - awsWorkspace.LastConnect.Value).Days;
                                        // Only update if value has actually changed
                                        if (awsWorkspace.UnusedDays != newUnusedDays)
                                        {
                                            awsWorkspace.UnusedDays = newUnusedDays;
                                            hasChanged = true;
                                        }
                                    }
                                }
                            }

                            // Only update connection state if it has changed
                            if (awsWorkspace.ConnectionState != connection.ConnectionState)
                            {
                                awsWorkspace.ConnectionState = connection.ConnectionState;
                                hasChanged = true;
                            }
                            if (hasChanged)
                                awsWorkspace.Updatetime = DateTime.Now;
                        }
                    }

                    // One save for the whole group, after all statuses have been applied.
                    await ctx.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonWorkSpaceUpdateService",
                    "BatchUpdateConnectionStatus", LoggingSeverity.Error, e);
            }
        }
        
        /// <summary>
        /// For each account in the database and each region, syncs directories, refreshes bundles,
        /// then records each directory's connection alias. Failures are caught at region, account
        /// and whole-call level and written to the log file. The regions are reloaded for each
        /// account.
        /// </summary>
        public async Task UpdateDirectories(string username, CancellationToken cancellationToken)
        {
            try
            {
                await using var db = _contextFactory.CreateDbContext();
                var awsAccounts = await db.AWSAccounts.ToListAsync();
                
                foreach (var account in awsAccounts)
                    try
                    {
                        // Regions are fetched again inside the account loop, so a failure there
                        // skips only that account.
                        var regions = await _amazonCoreService.GetAwsRegions();
                        foreach (var region in regions)
                            try
                            {
                                var client = await _amazonClientFactory.CreateWorkSpacesClient(account.AccountId, region);
                                var awsDirectories =
                                    await _amazonWorkspaceDetailsService.GetAwsDirectories(client, account.AccountId, region);
                                // A region with no directories skips both the directory sync and
                                // the bundle refresh. A null list makes Any throw, which the
                                // region-level catch logs.
                                if (!awsDirectories.Directories.Any()) continue;
                                UpdateDirectories(awsDirectories, region, account.AccountId);
                                await UpdateAwsBundles(client, account.AccountId, cancellationToken);
                                
                                //Update Connection Alias
                                var directories = db.Directories.Where(x => x.AccountId == account.AccountId && x.DirectoryRegion == region).ToList();
                                // The directories are read through this method's context after
                                // UpdateDirectories has saved through its own, so directories
                                // added in this pass are included.
                                foreach (var directory in directories)
                                    try
                                    {
                                        // Aliases are looked up by the directory's alias string.
                                        // An empty result skips the directory.
                                        var response = await _amazonCoreService.GetConnectionAliasAsync(client, directory.DirectoryAlias);
                                        if (response.ConnectionAliases.Count > 0)
                                        {
                                            foreach (var conAlias in response.ConnectionAliases)
                                            {
                                                foreach (var associaton in conAlias.Associations)
                                                {
                                                    // An alias is taken when one of its associations
                                                    // points at this directory and is not
                                                    // NOT_ASSOCIATED. The break leaves only the
                                                    // association loop, so when several aliases match,
                                                    // the last one processed is kept. Each is saved as
                                                    // it is set.
                                                    if (associaton.ResourceId == directory.DirectoryId && associaton.AssociationStatus != "NOT_ASSOCIATED")
                                                    {
                                                        directory.ConnectionAlias = conAlias.ConnectionString;
                                                        db.SaveChanges();
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _amazonCoreService.WriteToFile("AS8105 Error Updating ConnectionAlias in Directory - " + directory.DirectoryId + " - " + region + " - " + e.Message + " - " + DateTime.Now.ToString());
                                    }
                            }
                            catch(Exception e)
                            {
                                _amazonCoreService.WriteToFile("AS76252 Error Updating Directories in account - " + account.AccountId + " - " + region + " - " + e.Message + " - " + DateTime.Now.ToString());
                            }
                    }
                    catch
                    {
                        _amazonCoreService.WriteToFile("AS6792 Error Updating Directories in account - " +
                                                       account.AccountId + " - " + DateTime.Now.ToString());
                    }
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile("AS6799 Error Updating Directories - " + e.Message + " - " +
                                               DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Mirrors AWS directories into the Directories table for one account and region. Rows that
        /// AWS no longer returns are removed, then each AWS directory is inserted or updated. A
        /// null or empty AWS list returns before anything is removed, so an empty response never
        /// clears a region.
        /// </summary>
        public void UpdateDirectories(
            DescribeWorkspaceDirectoriesResponse awsDirectories,
            string region,
            string account)
        {
            try
            {
                using var ctx = _contextFactory.CreateDbContext();
                var existingDirectories = ctx.Directories.Where(x =>
                    x.AccountId == account &&
                    x.DirectoryRegion == region).ToList();

                if (awsDirectories.Directories == null || !awsDirectories.Directories.Any())
                {
                    return;
                }

                // Removals are marked here and saved together before the upsert pass.
                foreach (var dbDir in existingDirectories)
                    try
                    {
                        if (!awsDirectories.Directories
                                .Where(x => x.DirectoryId == dbDir.DirectoryId)
                                .Any())
                            ctx.Directories.Remove(dbDir);
                    }
                    catch (Exception e)
                    {
                        _amazonCoreService.WriteToFile("AS7701 Error Removing Directory Entry  " + e.Message + " " +
                                                       DateTime.Now.ToString());
                        _loggingService.CreateErrorLog("AS7701 Error Removing Directory Entry",
                            "AmazonWorkspaceUpdateService",
                            "UpdateDirectories", LoggingSeverity.Error, e);
                    }

                // Saving the removals first means the per-directory queries below no longer return
                // the deleted rows.
                ctx.SaveChanges();
                existingDirectories = ctx.Directories.Where(x =>
                    x.AccountId == account &&
                    x.DirectoryRegion == region).ToList();
                foreach (var item in awsDirectories.Directories)
                    try
                    {
                        // New rows take their account ID from the directory's IAM role ARN, not
                        // from the account parameter. Arn.Parse throws on a malformed role, and
                        // that item is skipped.
                        var role = Arn.Parse(item.IamRoleId);
                        // Exactly two subnets are read. Fewer than two makes the index throw, and
                        // the item is logged and skipped.
                        var subnets = item.SubnetIds.ToArray();
                        var existingDirectory =
                            ctx.Directories.Where(x =>
                                    x.AccountId == account &&
                                    x.DirectoryRegion == region &&
                                    x.DirectoryId == item.DirectoryId)
                                .ToList();
                        // Duplicate rows for one directory are all removed and the list is
                        // emptied, so the branch below creates one fresh row in their place.
                        if (existingDirectory.Count > 1)
                        {
                            ctx.Directories.RemoveRange(existingDirectory);
                            existingDirectory = new List<Models.Directory>();
                            ctx.SaveChanges();
                        }

                        var globalAccelerator = false;
                        // Global Accelerator counts as on only for the ENABLED_AUTO mode. Any
                        // other or missing mode stores false, and the preferred protocol is stored
                        // as given or as null.
                        if (item.StreamingProperties?.GlobalAccelerator?.Mode?.Value == "ENABLED_AUTO")
                        {
                            globalAccelerator = true;
                        }

                        var acceleratorProtocol = item.StreamingProperties?.GlobalAccelerator?.PreferredProtocol?.Value;

                        if (!existingDirectory.Any())
                        {
                            // DirectoryType falls back to the user identity type when AWS gives no
                            // directory type; both are stored as their string values. DirectoryOU
                            // assumes creation properties are present, otherwise the item is
                            // skipped by the catch.
                            var newDirectory = new Models.Directory
                            {
                                DirectoryId = item.DirectoryId,
                                DirectoryAlias = item.Alias,
                                DirectoryName = item.DirectoryName,
                                DirectoryCode = item.RegistrationCode,
                                UpdateTime = DateTime.Now,
                                DirectoryType = (string?)item.DirectoryType ??
                                                ((Amazon.Runtime.ConstantClass?)item.UserIdentityType)?.Value,
                                DirectoryRegion = region,
                                AccountId = role.AccountId,
                                Remove = false,
                                GlobalAccelerator = globalAccelerator,
                                GlobalAcceleratorProtocol = acceleratorProtocol,
                                DirectoryOU = item.WorkspaceCreationProperties.DefaultOu,
                                Subnet1 = subnets[0],
                                Subnet2 = subnets[1]
                            };
                            ctx.Directories.Add(newDirectory);
                            ctx.SaveChanges();
                        }
                        else
                        {
                            // Updates every field except the name and account, and saves per
                            // directory.
                            var existingDir = existingDirectory.FirstOrDefault();
                            existingDir.GlobalAccelerator = globalAccelerator;
                            existingDir.GlobalAcceleratorProtocol = acceleratorProtocol;
                            existingDir.Subnet1 = subnets[0];
                            existingDir.Subnet2 = subnets[1];
                            existingDir.DirectoryOU = item.WorkspaceCreationProperties.DefaultOu;
                            existingDir.DirectoryType = (string?)item.DirectoryType ??
                                                        ((Amazon.Runtime.ConstantClass?)item.UserIdentityType)?.Value;
                            existingDir.UpdateTime = DateTime.Now;
                            existingDir.DirectoryAlias = item.Alias;
                            existingDir.DirectoryCode = item.RegistrationCode;
                            ctx.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        _amazonCoreService.WriteToFile("AS7713 Error Updating Directory Entry " + item.DirectoryId +
                                                       " " + e.Message + " " + DateTime.Now.ToString());
                    }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog("Error Updating WorkSpaces Directorys",
                    "AmazonWorkspaceUpdateService",
                    "UpdateDirectories", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Creates a Directory Service alias for the directory after removing every space from the
        /// requested alias, so "my alias" becomes "myalias". Returns "OK" on success or the
        /// exception's message, so callers tell the outcome by comparing the string.
        /// </summary>
        public async Task<string> UpdateDirectoryAlias(string directoryId, string alias, string region,
            string account)
        {
            try
            {
                // The client is built for the given account and region by the factory. Failures
                // there also come back as the message string.
                var client =
                    await _amazonClientFactory.CreateDirectoryServiceClient(account, region);
                var update = new Amazon.DirectoryService.Model.CreateAliasRequest
                {
                    DirectoryId = directoryId,
                    Alias = alias.Replace(" ", "")
                };
                await client.CreateAliasAsync(update);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return "OK";
        }

        /// <summary>
        /// When global auto-stop is on, pushes the auto-stop setting through the lifecycle service
        /// to every row already in AUTO_STOP mode. A missing configuration row counts as off.
        /// Failures are logged per WorkSpace and the loop continues.
        /// </summary>
        public async Task UpdateGlobalAutoStop()
        {
            await using var db = _contextFactory.CreateDbContext();
            if ((await db.PortalConfiguration.FirstOrDefaultAsync())?.GlobalAST ?? false)
            {
                // Database IDs, not AWS WorkSpace IDs, are passed to the lifecycle service.
                var workspaceIds = await db.DirectoryWorkspaces
                    .Where(x => x.RunningMode == "AUTO_STOP")
                    .Select(x => x.DirectoryWorkspaceId)
                    .ToListAsync();

                foreach (var workSpaceId in workspaceIds)
                {
                    try
                    {
                        await _amazonWorkspaceLifecycleService.ChangeToAutoStop(workSpaceId);
                    }
                    catch (Exception e)
                    {
                        _loggingService.CreateErrorLog($"Error changing to AutoStop for workspace ({workSpaceId}): {e.Message}", "AmazonWorkSpaceUpdateService",
                            "UpdateGlobalAutoStop", LoggingSeverity.Error, e);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same selection as UpdateGlobalAutoStop but applies the auto-stop timeout,
        /// passing this context to the lifecycle service. There is no per-WorkSpace catch, so an
        /// exception ends the loop and leaves the method.
        /// </summary>
        public async Task UpdateGlobalAutoStopTime()
        {
            _amazonCoreService.WriteToFile("Update Global AutoStop Timeout  " + DateTime.Now.ToString());
            await using var db = _contextFactory.CreateDbContext();
            if (db.PortalConfiguration.FirstOrDefault().GlobalAST)
            {
                var wslist = db.DirectoryWorkspaces.Where(x => x.RunningMode == "AUTO_STOP")
                    .Select(x => x.DirectoryWorkspaceId).ToList();

                foreach (var id in wslist) await _amazonWorkspaceLifecycleService.ChangeAutoStopTime(id, db);
            }
        }

        /// <summary>
        /// For AD-integrated accounts, checks whether each WorkSpace's user still exists in Active
        /// Directory. Rows of missing users are marked ORPHANED, and rows of found users store the
        /// user's enabled flag. Every row flagged as orphaned is then returned. Outside a forest,
        /// the portal's AD credentials and NetBIOS domain are used for all rows; in a forest, each
        /// directory uses its directory account's credentials when one exists.
        /// </summary>
        public async Task<List<DirectoryWorkspace>> UpdateOrphans(string username)
        {
            _amazonCoreService.WriteToFile("AS6996 Update orphans Starting " + DateTime.Now.ToString());
            await using var db = _contextFactory.CreateDbContext();
            // Only accounts with the ADIntegrated flag are checked. Rows of other accounts keep
            // their stored orphan flag.
            var awsAccounts = await db.AWSAccounts.Where(x => x.ADIntegrated).ToListAsync();
            foreach (var account in awsAccounts)
            {
                var awsDirectories = await db.DirectoryWorkspaces
                    .Where(x => x.Account == account.AccountId)
                    .ToListAsync();

                // Every row of the account is cleared first and saved, so a row ends up orphaned
                // only if this run flags it again.
                awsDirectories.ForEach(x =>
                {
                    x.Orphaned = false;
                });
                db.SaveChanges();
                // Get unique list of directory IDs and their corresponding accounts
                var uniqueDirectories = awsDirectories
                    .Select(x => new { x.DirectoryId, x.Account })
                    .Distinct()
                    .ToList();

                // The configuration is read once per account and decides between the single-domain
                // and forest paths.
                var portalConfiguration = db.PortalConfiguration.FirstOrDefault();
                if (!portalConfiguration.Forest)
                {
                    try
                    {
                        var adUsername = portalConfiguration.ADUser;
                        var adPassword = portalConfiguration.ADPwdDecrypted;
                        var domain = portalConfiguration.NetBiosName;
                        // Turns false after a bad-password error. Later rows then skip the AD
                        // lookup but are still saved with their cleared orphan flag.
                        var connected = true;

                        foreach (var ws in awsDirectories)
                        {
                            // Find returns the tracked entity already loaded above, so dbs and ws
                            // refer to the same row.
                            var dbs = db.DirectoryWorkspaces.Find(ws.DirectoryWorkspaceId);
                            if (connected)
                            {
                                try
                                {
                                    // A new domain context is built for each lookup with the given
                                    // credentials. FindByIdentity returns null when no principal
                                    // matches.
                                    var user = UserPrincipal.FindByIdentity(
                                        new PrincipalContext(ContextType.Domain, domain, adUsername, adPassword),
                                        ws.Username);

                                    // A missing user marks the row orphaned with an error message
                                    // and clears ADEnabled.
                                    if (user == null)
                                    {
                                        dbs.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                        dbs.State = "ORPHANED";
                                        dbs.Orphaned = true;
                                        dbs.ADEnabled = null;
                                    }
                                    else
                                    {
                                        dbs.Orphaned = false;
                                        dbs.ADEnabled = user.Enabled;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An error whose message contains "not set" is treated as a
                                    // missing user and marks the row orphaned, leaving ADEnabled
                                    // unchanged.
                                    if (e.Message.Contains("not set"))
                                    {
                                        dbs.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                        dbs.State = "ORPHANED";
                                        dbs.Orphaned = true;
                                    }

                                    if (e.Message.Contains("The user name or password is incorrect"))
                                    {
                                         connected = false;
                                         _loggingService.CreateLog("Orphan Update",
                                             $"Error Connecting to domain {portalConfiguration.NetBiosName}",
                                             ws.WorkSpId, ws.Username,
                                             username, LoggingSeverity.Information,
                                             "AmazonWorkspaceLifecycleService", "UpdateOrphans");
                                    }
                                }
                            }

                            // Saved after every row, including rows skipped once the connection
                            // has been marked as failed.
                            db.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        _amazonCoreService.WriteToFile("AS7078 Error checking Orphans " + e.Message +
                                                       DateTime.Now.ToString());
                    }
                }
                else if (uniqueDirectories.Any())
                {
                    // In a forest, each distinct directory of the account is checked. It uses its
                    // own directory account's credentials and NetBIOS name when that account
                    // exists, otherwise the portal's.
                    foreach (var d in uniqueDirectories)
                        try
                        {
                            // Looked up per directory. A null account keeps the portal credentials
                            // set just below.
                            var domainAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == d.DirectoryId);

                            var adUsername = portalConfiguration.ADUser;
                            var adPassword = portalConfiguration.ADPwdDecrypted;
                            var domain = portalConfiguration.NetBiosName;

                            if (portalConfiguration.Forest && domainAccount != null)
                            {
                                adUsername = domainAccount.Account;
                                adPassword = domainAccount.PasswordDecrypted;
                                domain = domainAccount.NetBios;
                            }

                            // Only the username and row ID are projected. Rows are fetched by ID
                            // when they need changing.
                            var workspaces = awsDirectories
                                .Where(x => x.DirectoryId == d.DirectoryId)
                                .Select(x => new { x.Username, x.DirectoryWorkspaceId })
                                .ToList();
                            // Reset per directory, so a credential failure in one directory does
                            // not stop the checks in the others.
                            var connected = true;

                            foreach (var ws in workspaces)
                                if (connected)
                                {
                                    try
                                    {
                                        var user = UserPrincipal.FindByIdentity(
                                            new PrincipalContext(ContextType.Domain, domain, adUsername, adPassword),
                                            ws.Username);

                                        // Missing users are orphaned and found users have their
                                        // flag cleared and ADEnabled stored, each saved at once.
                                        if (user == null)
                                        {
                                            //update to orphan if AD user does not exist
                                            var dbws = db.DirectoryWorkspaces.Find(ws.DirectoryWorkspaceId);
                                            dbws.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            dbws.State = "ORPHANED";
                                            dbws.Orphaned = true;
                                            dbws.ADEnabled = null;
                                            db.SaveChanges();
                                        }
                                        else
                                        {
                                            var dbws = db.DirectoryWorkspaces.Find(ws.DirectoryWorkspaceId);

                                            dbws.Orphaned = false;
                                            dbws.ADEnabled = user.Enabled;
                                            db.SaveChanges();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // The message text chooses the handling: "not set" marks
                                        // the row orphaned, bad credentials or an unreachable
                                        // server stop lookups for the rest of this directory, and
                                        // anything else is only written to the log file.
                                        if (e.Message.Contains("not set"))
                                        {
                                            _amazonCoreService.WriteToFile(
                                                "AS8565 The user name or password is incorrect " + e.Message +
                                                DateTime.Now.ToString());
                                            //update to orphan if AD user does not exist
                                            var dbws = db.DirectoryWorkspaces.Find(ws.DirectoryWorkspaceId);
                                            dbws.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            dbws.State = "ORPHANED";
                                            dbws.Orphaned = true;
                                            db.SaveChanges();
                                        }
                                        else if (e.Message.Contains("The user name or password is incorrect"))
                                        {
                                            _amazonCoreService.WriteToFile(
                                                "AS8574 The user name or password is incorrect " + d.DirectoryId +
                                                DateTime.Now.ToString());
                                            connected = false;
                                            _loggingService.CreateErrorLog(
                                                $"Error Connecting to domain ({d.DirectoryId}): {e.Message}"
                                                , "AmazonWorkspaceLifecycleService", "UpdateOrphans",
                                                LoggingSeverity.Error, e);
                                        }
                                        else if (e.Message.Contains("The server could not be contacted"))
                                        {
                                            _amazonCoreService.WriteToFile(
                                                "AS8588 The server could not be contacted " + d.DirectoryId +
                                                DateTime.Now.ToString());
                                            connected = false;
                                            _loggingService.CreateErrorLog(
                                                $"The server could not be contacted: {e.Message}",
                                                "AmazonWorkspaceLifecycleService", "UpdateOrphans",
                                                LoggingSeverity.Error, e);
                                        }
                                        else
                                        {
                                            _amazonCoreService.WriteToFile(
                                                "AS8602 The server could not be contacted " + d.DirectoryId +
                                                DateTime.Now.ToString());
                                        }
                                    }
                                }
                        }
                        catch (Exception e)
                        {
                            // A null-reference message at this level is logged with a note that a
                            // service account may not be configured for the directory. Other
                            // errors are logged generically.
                            if (e.Message == "Object reference not set to an instance of an object.")
                                _amazonCoreService.WriteToFile(
                                    "AS9258 It Appears a service account may not be configured for directory " +
                                    d.DirectoryId + DateTime.Now.ToString());
                            else
                                _amazonCoreService.WriteToFile("AS7159 Error checking Orphans " + e.Message +
                                                               DateTime.Now.ToString());
                        }
                }
            }

            _amazonCoreService.WriteToFile("AS7163 Update orphans Completed " + DateTime.Now.ToString());
            // Returns orphaned rows from every account, not only those checked in this run.
            return await db.DirectoryWorkspaces.Where(x => x.Orphaned).ToListAsync();
        }

        /// <summary>
        /// Runs GetWorkspaceLimits on the instance the service factory provides and discards the
        /// returned list. That call stores the metrics.
        /// </summary>
        public async Task UpdateQuota()
        {
            await _amazonServiceFactory.AmazonWorkspaceUpdateService.GetWorkspaceLimits();
        }

        /// <summary>
        /// Refreshes one WorkSpace by database ID, and an unknown ID returns without doing
        /// anything. The WorkSpace's account row supplies the master flag and the account ID passed
        /// on.
        /// </summary>
        public async Task UpdateWorkspace(int id)
        {
            await using var db = _contextFactory.CreateDbContext();
            var workspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);
            if (workspace == null)
                return;
            var awsAccount = await db.AWSAccounts.FirstOrDefaultAsync(x =>
                x.AccountId == workspace.Account);
            await UpdateWorkSpaces(awsAccount.MasterAccount, new List<DirectoryWorkspace> { workspace }, awsAccount,
                workspace.Region, db);
        }

        /// <summary>
        /// Upserts AppStream prices for each region whose name does not contain "-gov-". It writes
        /// one row per SKU, rate code and region, covering every term type, offer and price
        /// dimension the Price List API returns. Changes are saved once per region.
        /// </summary>
        public async Task UpdateAppStreamPricing()
        {
            await using var db = _contextFactory.CreateDbContext();

            var regions = await db.Regions.Where(x => !x.SystemName.Contains("-gov-")).ToListAsync();

            foreach (var region in regions)
            {
                // The Price List client is pointed at us-east-1 for every region. The region is
                // selected by the regionCode filter.
                var pricing = new AmazonPricingClient(
                    Amazon.RegionEndpoint.USEast1
                );

                var request = new GetProductsRequest
                {
                    ServiceCode = "AmazonAppStream",
                    Filters = new List<Filter>
                    {
                        new()
                        {
                            Type = FilterType.TERM_MATCH,
                            Field = "regionCode",
                            Value = region.SystemName
                        }
                    },
                    FormatVersion = "aws_v1"
                };

                // Each response page holds price-list entries as JSON strings. The paginator
                // fetches pages until none remain.
                var paginator = pricing.Paginators.GetProducts(request);

                if (paginator.Responses != null)
                {
                    await foreach (var response in paginator.Responses)
                    {
                        foreach (var priceItem in response.PriceList)
                        {
                            // Each entry has a product block holding sku and attributes, and a
                            // terms block keyed by term type, then offer code, then price
                            // dimension.
                            var root = JObject.Parse(priceItem);

                            var product = root["product"];
                            if (product == null)
                                continue;
                            // Missing attributes give an empty object, so each attribute read
                            // yields null instead of throwing.
                            var attrs = product?["attributes"] ?? new JObject();

                            var sku = product?.Value<string>("sku");
                            var regionCode = attrs.Value<string>("regionCode");

                            var instanceType = attrs.Value<string>("instanceType");
                            var usageType = attrs.Value<string>("usagetype");
                            var operation = attrs.Value<string>("operation");
                            var licenseModel = attrs.Value<string>("licenseModel");
                            var fleetType = attrs.Value<string>("fleetType");
                            var preInstalledApps = attrs.Value<string>("preInstalledApps");

                            var terms = root["terms"] as JObject;
                            if (terms != null)
                            {
                                // Every term type is walked, so OnDemand and reserved terms both
                                // produce rows, with TermType recording which one.
                                foreach (var termTypeProp in terms.Properties())
                                {
                                    var termType = termTypeProp.Name;
                                    var offerCodeObj = termTypeProp.Value as JObject;

                                    if (offerCodeObj != null)
                                        foreach (var offerCodeProp in offerCodeObj.Properties())
                                        {
                                            var term = offerCodeProp.Value as JObject;
                                            if (term != null)
                                            {
                                                // An unparseable or missing effective date becomes
                                                // the current UTC time.
                                                var effectiveDate = ParseDate(term.Value<string>("effectiveDate"));
                                                var priceDimensions = term["priceDimensions"] as JObject;
                                                if (priceDimensions != null && priceDimensions.Count > 0)
                                                {
                                                    foreach (var pd in priceDimensions.Properties())
                                                    {
                                                        var dim = pd.Value as JObject;
                                                        if (dim != null)
                                                        {
                                                            var rateCode = dim.Value<string>("rateCode");
                                                            var description = dim.Value<string>("description");
                                                            var unit = dim.Value<string>("unit");

                                                            // The price stays 0 when USD is missing or cannot be
                                                            // parsed. TryParse uses the current culture.
                                                            decimal pricePerUnitUsd = 0m;
                                                            var priceStr = dim["pricePerUnit"]?["USD"]?.ToString();
                                                            if (!string.IsNullOrWhiteSpace(priceStr))
                                                                decimal.TryParse(priceStr, out pricePerUnitUsd);

                                                            // Rows are keyed by SKU, rate code and the region
                                                            // code from the product attributes. A new row is
                                                            // added and then filled in the same way as an
                                                            // existing one.
                                                            var record = await db.AppStreamPricing
                                                                .FirstOrDefaultAsync(x =>
                                                                    x.Sku == sku &&
                                                                    x.RateCode == rateCode &&
                                                                    x.Region == regionCode);

                                                            if (record == null)
                                                            {
                                                                record = new AppStreamPrice
                                                                {
                                                                    Sku = sku,
                                                                    RateCode = rateCode,
                                                                    Region = regionCode
                                                                };
                                                                await db.AppStreamPricing.AddAsync(record);
                                                            }

                                                            record.Description = description;
                                                            record.InstanceType = instanceType;
                                                            record.UsageType = usageType;
                                                            record.Unit = unit;
                                                            record.Operation = operation;
                                                            record.LicenseModel = licenseModel;
                                                            record.FleetType = fleetType;
                                                            record.PreInstalledApps = preInstalledApps;
                                                            record.TermType = termType;
                                                            record.PricePerUnitUsd = pricePerUnitUsd;
                                                            record.EffectiveDate = effectiveDate;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                }
                            }
                        }
                    }

                    // Saves the region's inserts and updates together, and only when the paginator
                    // exposed responses.
                    await db.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Falls back to the current UTC time when the text is null or not a date, so a missing
        /// effective date never fails the import.
        /// </summary>
        private DateTime ParseDate(string? s)
        {
            return DateTime.TryParse(s, out var dt) ? dt : DateTime.UtcNow;
        }

        /// <summary>
        /// Upserts WorkSpaces prices by SKU for each region whose name lacks "-gov-". Only the
        /// first OnDemand offer and its first price dimension are read for each product. A failure
        /// anywhere in a region is logged, and that region's save is not reached.
        /// </summary>
        public async Task UpdateWorkSpacePricing()
        {
            await using var db = _contextFactory.CreateDbContext();

            var regions = await db.Regions.Where(x => !x.SystemName.Contains("-gov-")).ToListAsync();

            foreach (var region in regions)
            {
                try
                {
                    // A new Price List client pointed at us-east-1 is created for each region,
                    // filtered by regionCode as in the AppStream import.
                    var pricing = new AmazonPricingClient(
                        Amazon.RegionEndpoint.USEast1
                    );

                    var request = new GetProductsRequest
                    {
                        ServiceCode = "AmazonWorkSpaces",
                        Filters = new List<Filter>
                        {
                            new()
                            {
                                Type = FilterType.TERM_MATCH,
                                Field = "regionCode",
                                Value = region.SystemName
                            }
                        },
                        FormatVersion = "aws_v1"
                    };

                    var paginator = pricing.Paginators.GetProducts(request);

                    var repricingRecords = new List<string>();

                    if (paginator.Responses != null)
                    {
                        await foreach (var response in paginator.Responses)
                        {
                            foreach (var record in response.PriceList)
                            {
                                var json = JObject.Parse(record);
                                var product = json["product"];
                                var attributes = product["attributes"];
                                // A product without an OnDemand term throws here and takes the
                                // region to its catch.
                                var term = json["terms"]["OnDemand"];
                                // term.First.First steps from the first offer property to its
                                // value object. The same pattern picks the first price dimension
                                // below.
                                var effectiveDate = term.First.First["effectiveDate"].ToString();
                                var time = term.First.First["priceDimensions"].First.First;
                                
                                // Memory text such as "16 GB" is stripped to 16, and unparseable
                                // text gives 0. Byol is true only for the exact license text
                                // "Bring Your Own License". PricePerUnit uses decimal.Parse, so a
                                // non-numeric USD value throws for the region.
                                var price = new WorkSpacePrice
                                {
                                    Description = time["description"]?.ToString(),
                                    Memory = double.TryParse(attributes["memory"]?.ToString()?.Replace(" GB", "").Trim(),
                                        out var memory)
                                        ? memory
                                        : 0.0,
                                    Byol = attributes["license"]?.ToString() == "Bring Your Own License",
                                    Cpu = double.TryParse(attributes["memory"]?.ToString()?.Replace(" GB", "").Trim(),
                                        out var cpu)
                                        ? cpu
                                        : 0.0,
                                    Region = attributes["regionCode"]?.ToString(),
                                    BundleName = attributes["bundle"]?.ToString(),
                                    UsageType = attributes["usagetype"]?.ToString(),
                                    Unit = time["unit"]?.ToString(),
                                    OperatingSystem = attributes["operatingSystem"]?.ToString(),
                                    PricePerUnit = decimal.Parse(time["pricePerUnit"]["USD"]?.ToString() ?? "0"),
                                    Sku = product["sku"]?.ToString(),
                                    EffectiveDate = DateTime.Parse(effectiveDate)
                                };

                                // Matched on SKU alone. An existing row gets its descriptive and
                                // price fields refreshed, while its region, SKU and effective date
                                // stay as first stored.
                                var existingPrice =
                                    db.WorkSpacePricing.FirstOrDefault(x => x.Sku == price.Sku);

                                if (existingPrice != null)
                                {
                                    existingPrice.Description = price.Description;
                                    existingPrice.Memory = price.Memory;
                                    existingPrice.Byol = price.Byol;
                                    existingPrice.Cpu = price.Cpu;
                                    existingPrice.BundleName = price.BundleName;
                                    existingPrice.UsageType = price.UsageType;
                                    existingPrice.Unit = price.Unit;
                                    existingPrice.OperatingSystem = price.OperatingSystem;
                                    existingPrice.PricePerUnit = price.PricePerUnit;
                                } 
                                else 
                                    await db.WorkSpacePricing.AddAsync(price);
                            }
                        }
                    }
                    
                    // Saved once per region after all pages have been read.
                    await db.SaveChangesAsync();
                }
                catch (Exception e)
                {
                     _loggingService.CreateErrorLog($"Error fetching Pricing data for {region}",
                                    "AmazonWorkSpaceUpdateService", "UpdateWorkSpacePricing", LoggingSeverity.Error, e);
                }
            }
        }

        /// <summary>
        /// Describes the given WorkSpaces in one DescribeWorkspaces call through a factory-built
        /// client for the account and region. Each matching row is updated through
        /// UpdateWorkspaceInfo, missing IDs go to the support service, and the caller's context is
        /// saved. The callers shown pass one WorkSpace at a time, and errors are not caught here.
        /// </summary>
        public async Task UpdateWorkSpaces(bool master,
            IEnumerable<DirectoryWorkspace> ws, AWSAccount awsAccount, string region, WsmContext db)
        {
            var client =
                await _amazonClientFactory.CreateWorkSpacesClient
                    (awsAccount.AccountId, region);

            // The order of the requested IDs drives the loop below, so each ID is handled exactly
            // once even when the response omits it.
            var workspaceIds = ws.Select(x => x.WorkSpId).ToList();
            var request = new DescribeWorkspacesRequest
            {
                WorkspaceIds = workspaceIds
            };

            var describeWorkspacesResponse
                = await client.DescribeWorkspacesAsync(request);

            // A null Workspaces list returns without saving.
            if (describeWorkspacesResponse.Workspaces == null)
                return;

            foreach (var workspaceId in workspaceIds)
            {
                Workspace? amazonWorkspace = describeWorkspacesResponse
                    .Workspaces.FirstOrDefault(x => x.WorkspaceId == workspaceId);

                if (amazonWorkspace == null)
                    await _amazonSupportService.HandleWorkspaceNotFound(db, workspaceId);
                else
                    await UpdateWorkspaceInfo(db, amazonWorkspace, awsAccount.AccountId);
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Runs the detail refresh and then the connection-status refresh for the admin's
        /// WorkSpaces. It returns true unless either step throws.
        /// </summary>
        public async Task<bool> UpdateWorkSpaces(string username)
        {
            await BatchUpdateWorkSpaces(username);
            await BatchUpdateConnectionStatus(username);
            return true;
        }

        /// <summary>
        /// Scheduled full sync for one account. For each region it lists directories and runs the
        /// full reconciliation when there are any, then refreshes connection status for all of the
        /// account's rows. There is no catch here, so an exception from client creation or
        /// directory listing ends the run.
        /// </summary>
        public async Task UpdateWorkSpacesSchedule(string account)
        {
            var regions = await _amazonCoreService.GetAwsRegions();
            foreach (var region in regions)
            {
                var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
                var awsDirectories = await _amazonWorkspaceDetailsService.GetAwsDirectories(client, account, region);
                // A null directory list is replaced with an empty one, so the Any check below
                // cannot throw.
                if (awsDirectories.Directories == null) awsDirectories.Directories = new List<WorkspaceDirectory>();
                if (awsDirectories.Directories.Any()) await BatchFullUpdateWorkSpaces(awsDirectories, client, account);
            }

            await BatchUpdateConnectionStatusForAccount(account);
        }

        /// <summary>
        /// Copies AWS WorkSpace details onto the tracked row with the same WorkSpace ID without
        /// saving; callers save the context. Unknown IDs are ignored.
        /// </summary>
        private async Task UpdateWorkspaceInfo(WsmContext db, Workspace newinfo, string accountId)
        {
            var oldinfo =
                await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == newinfo.WorkspaceId);
            if (oldinfo == null)
                return;
            var directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == newinfo.DirectoryId);
            var directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == newinfo.DirectoryId);
            var dbDomain = directoryAccount?.NetBios;
            // The registration code and connection alias come from the stored directory, and only
            // non-empty values overwrite the row.
            if (directory != null && !string.IsNullOrEmpty(directory.DirectoryCode))
                oldinfo.RegCode = directory.DirectoryCode;
            
            if (directory != null && !string.IsNullOrEmpty(directory.ConnectionAlias))
                oldinfo.RegCodeAlias = directory.ConnectionAlias;

            // AWS values overwrite the row unconditionally, including a null error message, which
            // clears an earlier one.
            oldinfo.ComputerName = newinfo.ComputerName;
            oldinfo.IpAddress = newinfo.IpAddress;
            oldinfo.BundleId = newinfo.BundleId;
            oldinfo.ErrorMessage = newinfo.ErrorMessage;
            oldinfo.RunningMode = newinfo.WorkspaceProperties.RunningMode;
            oldinfo.ComputeTypeName = newinfo.WorkspaceProperties.ComputeTypeName;
            oldinfo.State = newinfo.State;
            oldinfo.Updatetime = DateTime.Now;
            oldinfo.RootVolume = newinfo.WorkspaceProperties.RootVolumeSizeGib;
            oldinfo.UserVolume = newinfo.WorkspaceProperties.UserVolumeSizeGib;
            // The account is set from the caller's account ID, which moves the row to that account
            // if it differed.
            oldinfo.Account = accountId;
            oldinfo.NestedVirtualizationEnabled = newinfo.WorkspaceProperties.NestedVirtualizationEnabled ?? false;
            // Only the first protocol is kept.
            oldinfo.Protocol = newinfo.WorkspaceProperties.Protocols.FirstOrDefault();
            // OriginalType records the compute type the first time a row is refreshed and does not
            // change afterwards. Reboothour defaults to 3 when unset.
            if (oldinfo.OriginalType == null)
                oldinfo.OriginalType = newinfo.WorkspaceProperties.ComputeTypeName;
            if (oldinfo.Reboothour == null)
                oldinfo.Reboothour = 3;
            // AutoStopMinutes changes only for AUTO_STOP WorkSpaces, with a missing timeout stored
            // as 0. Other running modes keep the previous value.
            if (newinfo.WorkspaceProperties.RunningMode == "AUTO_STOP")
                oldinfo.AutoStopMinutes = newinfo.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes ?? 0;

            // When there are related WorkSpaces, the first one decides: a STANDBY relation marks
            // this row as the primary, anything else marks it as secondary. Without relations the
            // flag keeps its stored value.
            if (newinfo.RelatedWorkspaces != null && newinfo.RelatedWorkspaces.Any())
                if (newinfo.RelatedWorkspaces.FirstOrDefault().Type == "STANDBY")
                    oldinfo.SecondaryWorkSpace = false;
                else
                    oldinfo.SecondaryWorkSpace = true;
        }

        /// <summary>
        /// Loads every row of the account through a context that is disposed before returning, so
        /// the returned entities are detached.
        /// </summary>
        private List<DirectoryWorkspace> WorkSpacesForSchedule(string account)
        {
            var workSpaces = new List<DirectoryWorkspace>();
            using (var db = _contextFactory.CreateDbContext())
            {
                workSpaces = db.DirectoryWorkspaces.Where(x => x.Account == account)
                    .ToList();
            }

            return workSpaces;
        }

        /// <summary>
        /// Handles temporary WorkSpaces from auto-provision profiles that have TemporaryDays set
        /// and also EmailNotificationDays. WorkSpaces expiring exactly that many days from today
        /// get a notice, and WorkSpaces whose expiry date is today or earlier are terminated as
        /// System. Profiles without notification days are left out of both steps.
        /// </summary>
        public async Task ProcessTemporaryWorkspaces()
        {
            await using var db = _contextFactory.CreateDbContext();
            var today = DateTime.Today;
            var profiles = await db.AutoProvision
                .Where(x => x.TemporaryDays.HasValue)
                .ToListAsync();
            foreach (var profile in profiles)
            {
                if (profile.EmailNotificationDays.HasValue)
                {
                    // Example: with 7 notification days, WorkSpaces whose expiration date is 7
                    // days after today are notified. The match is on the date part only.
                    var notificationDate = DateTime.Today.AddDays(profile.EmailNotificationDays.Value);
                    var workspaces = await db.DirectoryWorkspaces
                        .Where(x => x.ApProfileId == profile.Id &&
                                    x.TemporaryExpiration.Value.Date == notificationDate).ToListAsync();
                    // Each notice opens its own context and passes the profile's extension days,
                    // which decide whether the mail carries an extension link.
                    foreach (var workspace in workspaces) await SendTemporaryWorkSpaceCommunication(workspace.WorkSpId, profile.ExtensionDays);

                    var terminatedWorkspaces = await db.DirectoryWorkspaces
                        .Where(x => x.ApProfileId == profile.Id &&
                                    x.TemporaryExpiration.Value.Date <= today).ToListAsync();
                    // Terminated rows are passed by database ID, with "System" named as the actor.
                    foreach (var workspace in terminatedWorkspaces)
                        await _amazonWorkspaceLifecycleService.TerminateWorkspace(workspace.DirectoryWorkspaceId, "System");
                }
            }
        }

        public static string ExtractUsername(string fullUsername)
        {
            if (string.IsNullOrWhiteSpace(fullUsername)) return string.Empty;

            var delimiters = new[] { '\\', '/' };
            var parts = fullUsername.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            return parts.Length > 0 ? parts[^1] : fullUsername;
        }
        
        /// <summary>
        /// With extension days on the profile, the mail carries a link to ExtendProvision whose
        /// protected token names the WorkSpace and its expiry moved on by those days, under the
        /// configuration's portal URL.
        /// </summary>
        private async Task SendTemporaryWorkSpaceCommunication(string workspaceId, int? extensionDays)
        {
            await using var db = _contextFactory.CreateDbContext();
            // A WorkSpace ID with no row means no mail is sent.
            var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == workspaceId);

            if (workspace != null)
            {
                var username = ExtractUsername(workspace.Username);
                // The date part of the expiry is used both in the notice and as the base for the
                // extension date.
                var expiryDate = workspace.TemporaryExpiration.Value.Date;

                // The core service maps the WorkSpace's address to an alternate one. Only a
                // non-empty result is added as an extra recipient.
                var altEmail = _amazonCoreService.AlternateEmail(workspace.Email);

                var extensionLink = "";
                // A null or non-positive extension leaves the link empty, because comparing null
                // with 0 gives false. Example: an expiry plus 14 extension days produces a token
                // over "WorkSpaceId|date", with the date 14 days after the expiry.
                if (extensionDays > 0)
                {
                    var extensionDate = expiryDate.AddDays(extensionDays.Value);
                    // The round-trip "o" format keeps the date parseable whatever the culture. The
                    // token is URL-escaped before it goes into the query string.
                    var token = _workspaceIdProtection.Protect($"{workspace.WorkSpId}|{extensionDate:o}");
                    // A missing configuration or URL leaves the host part empty, which gives a
                    // relative link. A trailing slash is trimmed so the path joins with a single
                    // slash.
                    var portalUrl = db.PortalConfiguration.FirstOrDefault()?.PortalURL?.TrimEnd('/');
                    extensionLink =
                        $"<p>To keep the WorkSpace until {extensionDate.ToLongDateString()}, <a href=\"{portalUrl}/Workspaces/ExtendProvision?token={Uri.EscapeDataString(token)}\">extend it here</a>.</p>";
                }

                // The DeleteTempScheduled template receives the termination date and the link,
                // which may be empty.
                var request = new TemplatedCommunicationRequest
                {
                    TemplateName = "DeleteTempScheduled",
                    ToAddress = workspace.Email,
                    TemplateValues = new Dictionary<string, string>
                    {
                        { "terminationDate", expiryDate.ToLongDateString() },
                        { "extensionLink", extensionLink }
                    }
                };
                
                if (!string.IsNullOrEmpty(altEmail))
                {
                    List<string>? additionalEmails = [altEmail];
                    request.AdditionalEmails = additionalEmails;
                }

                // Shared template variables are filled from the WorkSpace before sending.
                _amazonCoreService.PopulateEmailTemplateVariables(request,
                    workspace);

                await _communicationService.SendTemplatedCommunication(request);
            }
        }

        /// <summary>
        /// Checks AD password state for the account's WorkSpaces. With no AD-integrated directory
        /// accounts, a single domain context built from the portal's FQDN and AD credentials serves
        /// every row. Otherwise each AD-integrated directory account's domain and credentials are
        /// used for that directory's rows. An invalid or incomplete configuration is logged and
        /// reported as true.
        /// </summary>
        public async Task<bool> CheckPasswords(string account)
        {
            await using var ctx = _contextFactory.CreateDbContext();
            var settings = ctx.PortalConfiguration.FirstOrDefault();
            var customSettings =
                await ctx.CustomSettings.FirstOrDefaultAsync();
            var adConnector =
                await ctx.DirectoryAccounts.Where(x => x.ADIntegrated)
                    .ToListAsync();
            
            // Stops early when either settings row is missing, isValid is not true, or no expiry
            // day count is set. The result is still true.
            if (customSettings == null || settings == null || !settings.isValid == true || customSettings.PasswordExpiryDays == null)
            {
                _amazonCoreService.WriteToFile(
                    "AS 7434 Check Passwords - Check settings and license (invalid config)" +
                    DateTime.Now.ToString());
                return true;
            }

            // The single-domain path applies only when no directory account is AD-integrated.
            if (adConnector == null || !adConnector.Any())
                try
                {
                    _amazonCoreService.WriteToFile("AS 7655 Start Password Check Single Domain " +
                                                   DateTime.Now.ToString());

                    // The domain context is disposed when the try block ends, after every
                    // WorkSpace has been checked.
                    using var adContext = new PrincipalContext(
                        ContextType.Domain, settings.FQDN, settings.ADUser, settings.ADPwdDecrypted);

                    var workspaces = await ctx.DirectoryWorkspaces
                        .Where(x => x.Account == account)
                        .ToListAsync();

                    foreach (var workspace in workspaces)
                    {
                        // Each user check catches its own errors, so one failing user does not
                        // stop the others.
                        await CheckPasswordForUser(adContext, workspace, settings.PEmails, ctx,
                            customSettings.PasswordExpiryDays.Value);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    // Any failure outside the per-user checks, including connecting to the domain,
                    // is logged and reported as false.
                    _loggingService.CreateErrorLog("Error Checking Passwords for Single Domain on Account " + account,
                        "AmazonWorkSpaceUpdateService", "CheckPasswords", LoggingSeverity.Error, e);
                    return false;
                }

            foreach (var domain in adConnector)
                try
                {
                    var workspaces = await ctx.DirectoryWorkspaces.Where(x =>
                        x.Account == account &&
                        x.DirectoryId == domain.DirectoryId).ToListAsync();
                    // Each directory account gets its own domain context from its stored domain
                    // and credentials.
                    using var adContext = new PrincipalContext(
                        ContextType.Domain, domain.Domain, domain.Account, domain.PasswordDecrypted);
                    foreach (var workspace in workspaces)
                    {
                        await CheckPasswordForUser(adContext, workspace, settings.PEmails, ctx, customSettings.PasswordExpiryDays.Value);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog("Error Checking Passwords for Directory " + domain.DirectoryId,
                        "AmazonWorkSpaceUpdateService", "CheckPasswords", LoggingSeverity.Error, e);
                    return false;
                }

            return false;
        }

        /// <summary>
        /// Looks the WorkSpace user up in AD by SAM account name and passes the user's email and
        /// names to the core service. When the password can expire, it logs whether the password
        /// has already expired. Errors, including a username without a backslash, are logged per
        /// user.
        /// </summary>
        private async Task CheckPasswordForUser(PrincipalContext adContext, DirectoryWorkspace workspace,
            bool pEmails, WsmContext ctx, int passwordExpiryDays)
        {
            try
            {
                var domainuser = workspace.Username.Substring(workspace.Username.LastIndexOf("\\") + 1);
                var domain = workspace.Username.Substring(0, workspace.Username.IndexOf("\\"));
                var user = UserPrincipal.FindByIdentity(adContext, IdentityType.SamAccountName, domainuser);
                // A user not found in AD is skipped without logging.
                if (user == null)
                    return;
                var passwordNeversExpires = user.PasswordNeverExpires;
                var lastPasswordSet = user.LastPasswordSet;
                var userEntry = (DirectoryEntry)user.GetUnderlyingObject();
                // The core service computes the expiration date from the underlying directory
                // entry. Null means no expiry is known, and nothing further happens.
                var passwordExpirationDate = _amazonCoreService.GetPasswordExpirationDate(userEntry);
                // The contact details are updated for every user found in AD, before any expiry
                // check.
                _amazonCoreService.UpdateEmail(workspace.Username, user.EmailAddress, user.GivenName, user.Surname);


                if (passwordExpirationDate.HasValue && !passwordNeversExpires)
                {
                    if (!string.IsNullOrEmpty(user.EmailAddress))
                    {
                        // Adds the configured day count to the expiration date, giving the date
                        // compared below.
                        var lastPasswordChangeDate = passwordExpirationDate.Value.AddDays(passwordExpiryDays);
                        var notificationDate =
                            lastPasswordChangeDate.Date;

                        // An expiration at or before now is logged as a warning. Otherwise a note
                        // goes to the log file only while now is earlier than the derived date.
                        if (passwordExpirationDate <= DateTime.Now)
                        {
                            _amazonCoreService.WriteToFile("AS 7680 Check Password - Password already expired " +
                                                           user.SamAccountName + " " +
                                                           DateTime.Now.ToString());
                            _loggingService.CreateLog("Check Password", "Password has expired",
                                workspace.WorkSpId, user.SamAccountName,
                                "System", LoggingSeverity.Warning);
                        }
                        else if (DateTime.Now < notificationDate)
                        {
                            _amazonCoreService.WriteToFile(
                                "AS 7826 Check Password - Password doesn't expiry until " +
                                passwordExpirationDate.ToString() + " " +
                                DateTime.Now.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile("Check Password Error 7453 " + e.Message + DateTime.Now.ToString());
                _loggingService.CreateErrorLog($"Check Password - Error checking password for {workspace.Username}: {e.Message}",
                    "AmazonCoreService", "CheckPasswords", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Builds and sends the PasswordExpiry template to the user's address, adding the alternate
        /// address when present. When a CustomPasswords row exists for the domain, its text
        /// replaces the content.
        /// </summary>
        private async Task SendPasswordExpiryEmail(DirectoryWorkspace workspace, DateTime expirydate,
            string domain, string userEmail, WsmContext db)
        {
            var altEmail = _amazonCoreService.AlternateEmail(userEmail);
            var request = new TemplatedCommunicationRequest
            {
                TemplateName = "PasswordExpiry",
                ToAddress = userEmail,
                TemplateValues = new Dictionary<string, string>
                {
                    { "passwordExpiryDate", expirydate.ToLongDateString() }
                }
            };

            if (!string.IsNullOrEmpty(altEmail))
            {
                List<string>? additionalEmails = [altEmail];
                request.AdditionalEmails = additionalEmails;
            }

            var domainCustom = db.CustomPasswords.FirstOrDefault(x => x.Domain == domain);
            // The override is chosen by exact domain match, and without a match the template's own
            // content is used.
            if (domainCustom != null) request.ContentOverride = domainCustom.EmailText;
            _amazonCoreService.PopulateEmailTemplateVariables(request, workspace);
            await _communicationService.SendTemplatedCommunication(request);
        }
    }
}
