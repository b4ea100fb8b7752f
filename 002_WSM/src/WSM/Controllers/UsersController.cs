/*
 * Serves the portal's user-management pages. It searches Active Directory users, shows one user
 * with their WorkSpaces, creates an AD user and provisions a WorkSpace for them, queues a
 * WorkSpace for an existing user, and copies an existing user into a new account. Each action
 * reads portal configuration to choose between per-directory credentials from the database (forest
 * mode) and the portal-wide AD account. GET actions fill view models with accounts, regions,
 * bundles and directories, and the POST actions repeat that fill whenever they redisplay the form.
 * WorkSpaces are created directly through the AWS SDK, through the auto-provisioning service, or
 * by a queued Hangfire job, and copy requests are stored as PortalTask rows that the AD steps then
 * advance.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Text;
using Amazon;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AD;
using Models.Context;
using Models.Dto;
using Services;
using Services.AmazonWsm;
using WSM.Filters;
using WSM.ViewModels.Users;

namespace WSM.Controllers;

/// <summary>
/// Every action needs the users navigation policy and also passes through ConfigurationCheckFilter,
/// which is resolved from dependency injection because it is applied as a ServiceFilter. Individual
/// actions add narrower permission policies on top of these.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Users")]
[ServiceFilter(typeof(ConfigurationCheckFilter))]
public class UsersController : WsmController
{
    private readonly IConfigurationService _configurationService;
    private readonly IAccountConfigurationService _accountConfigurationService;
    private readonly IActiveDirectoryService _activeDirectoryService;
    private readonly IWorkspacesService _workspacesService;
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    private readonly IResourcesService _resourcesService;
    private readonly ILoggingService _loggingService;
    private readonly ReportService _reportService;
    private readonly IDbContextFactory<WsmContext> _dbContextFactory;
    private readonly ITaskService _taskService;
    private readonly IAmazonWorkspaceDetailsService _amazonWorkspaceDetailsService;
    private readonly IAmazonCoreService _amazonCoreService;
    public UsersController(
        IDbContextFactory<WsmContext> contextFactory,
        IConfigurationService configurationService, 
        IAccountConfigurationService accountConfigurationService,
        IActiveDirectoryService activeDirectoryService,
        IServiceBundle serviceBundle,
        IAmazonServiceFactory amazonServiceFactory,
        IResourcesService resourcesService,
        IAmazonCoreService amazonCoreService,
        ReportService reportService,
        IDbContextFactory<WsmContext> dbContextFactory,
        ITaskService taskService)
        : base(serviceBundle)
    {
        _configurationService = configurationService;
        _accountConfigurationService = accountConfigurationService;
        _activeDirectoryService = activeDirectoryService;
        // The WorkSpaces and logging services come from the shared service bundle, not from
        // separate constructor parameters, so they are the same instances the base controller was
        // given.
        _workspacesService = serviceBundle.WorkspacesService;
        _amazonServiceFactory = amazonServiceFactory;
        _resourcesService = resourcesService;
        _amazonCoreService = amazonCoreService;
        _loggingService = serviceBundle.LoggingService;
        _dbContextFactory = dbContextFactory;
        _reportService = reportService;
        _taskService = taskService;
        // The details service is taken from the factory once here, so every action that asks for
        // compute types uses this one instance.
        _amazonWorkspaceDetailsService = amazonServiceFactory.AmazonWorkspaceDetailsService;
    }
    /// <summary>
    /// Searches AD only when both a search term and a domain are present, falling back to the
    /// configured preferred domain when none was posted. In every other case, including a domain
    /// with no stored directory account, the view gets an empty user list rather than null.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.View")]
    public async Task<IActionResult> Index(DomainSearchViewModel model)
    {
        var configuration = await _configurationService.GetConfiguration();
        model.Domains = await _activeDirectoryService.GetDomains();
        
        if (string.IsNullOrEmpty(model.Domain))
        {
            model.Domain = configuration.PreferredDomain;
        }
        
        if (!string.IsNullOrEmpty(model.Search) && !string.IsNullOrEmpty(model.Domain))
        {
            // The directory account for the chosen domain holds the credentials the search binds
            // with. The search itself is scoped by the portal-wide NetBIOS name, not by the posted
            // domain.
            var directoryaccount = _configurationService.GetDirectoryAccount(model.Domain);
            if (directoryaccount != null)
            {
                model.Users = _activeDirectoryService.GetUsers(model.Search,
                    configuration.NetBiosName, directoryaccount);
            }
            else
            {
                model.Users = new List<ActiveDirectoryUser>();
            }
        }
        else
        {
           model.Users = new List<ActiveDirectoryUser>();
        }
        return View(model);
    }

    
    public IActionResult ChangePassword()
    {
        return View();
    }
    
    /// <summary>
    /// Refreshes the stored WorkSpaces and their connection status for this user before reading
    /// them, so the page shows current data. It then builds the side panel with AD details plus
    /// everything the "create WorkSpace" form on that panel needs. Any exception, including a
    /// malformed id or an AD lookup failure, is logged as critical and the Error partial is
    /// returned.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.View")]
    public async Task<IActionResult> ViewUser(string id)
    {
        // These two batch updates run before GetWorkspacesByUsername, so the list read on the next
        // lines reflects the latest AWS state for this username.
        await _amazonServiceFactory.AmazonWorkspaceUpdateService.BatchUpdateWorkSpacesForUsername(id);
        await _amazonServiceFactory.AmazonWorkspaceUpdateService.BatchUpdateConnectionStatusForUsername(id);
        var userWorkSpaces = _workspacesService.GetWorkspacesByUsername(id);
        var model = new ViewUserViewModel
        {
            SamAccount = id
        };
        try
        {
            var portalConfiguration = await _configurationService.GetConfiguration();
            var customSettings = await _configurationService.GetCustomSettings();
            // Encryption of both volumes is pre-ticked unless the custom setting turns the default
            // off. When it is off, both flags keep their model defaults.
            model.DisableAutoEncrypt = customSettings.DisableEncryptByDefault;
            if (!model.DisableAutoEncrypt)
            {
                model.EncryptRoot = true;
                model.EncryptUser = true;
            }

            var domain = id.Substring(0, id.IndexOf("\\", StringComparison.Ordinal));
            var username = id.Substring(id.LastIndexOf("\\", StringComparison.Ordinal) + 1);
            var ctx = new PrincipalContext(ContextType.Domain, domain);
            model.Domain = domain;
            model.Username = id[(id.LastIndexOf("\\", StringComparison.Ordinal) + 1)..];
            // In forest mode the default domain context is replaced by one bound with the stored
            // directory account found by NetBIOS name, so lookups work across domains the host is
            // not joined to.
            if (portalConfiguration.Forest)
            {
                var da = await _configurationService.GetDirectoryAccountByNetbios(domain);
                ctx = new PrincipalContext(ContextType.Domain, da.Domain, da.Account, da.PasswordDecrypted);
            }

            // FindByIdentity returns null when no match exists. The property reads that follow
            // would then throw, and the catch turns that into the Error partial.
            var user = UserPrincipal.FindByIdentity(ctx, username);
            var userPrincipalName = user.UserPrincipalName;
            model.Email = user.EmailAddress;
            model.IsAppStream = portalConfiguration.AppStream;
            model.IsWorkSpaces = portalConfiguration.WorkSpaces;
            model.MyWorkSpaces = userWorkSpaces;
            model.DisplayName = user.DisplayName;
            if (portalConfiguration.AutoProvision)
            {
                model.AutoProvision = true;
                model.AutoProvisionProfiles = await _configurationService.GetAutoProvisionProfiles();
            }
            // The region is chosen in three steps: a fixed default, then the configured region if
            // one is set, then the region and account of the user's first WorkSpace. A user with
            // any WorkSpace therefore always sees that WorkSpace's region and account.
            var currentRegion = "eu-west-1";
            var curAccount = "";
            if (!string.IsNullOrEmpty(portalConfiguration.Region))
            {
                currentRegion = portalConfiguration.Region;
            }

            if (userWorkSpaces.Any())
            {
                currentRegion = userWorkSpaces.FirstOrDefault()!.Region;
                curAccount = userWorkSpaces.FirstOrDefault()!.Account;
            }

            model.RegionId = currentRegion;
            model.AccountId = curAccount;
            

            var runningMode = new List<RunningMode>
            {
                RunningMode.ALWAYS_ON,
                RunningMode.AUTO_STOP
            };
            model.RunningMode =  runningMode;
            // Account-specific bundles are loaded first. When filtered bundles are enabled, the
            // unfiltered-by-region custom bundle list is appended to them, not substituted.
            model.Bundles = await _resourcesService.GetBundles(curAccount, currentRegion);
            var customBundles = new List<Bundle>();
            if (portalConfiguration.AwsBundles)
            {
                var bundles = await _resourcesService.GetFilteredBundles(string.Empty);
                customBundles = bundles;
                foreach (var bundle in customBundles)
                {
                    model.Bundles.Add(bundle);
                }
            }
            model.Directories = await _resourcesService.GetDirectories(currentRegion, curAccount);
            model.Accounts = await _amazonCoreService.GetAccounts();
            model.Regions = await _resourcesService.GetRegions();
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message,"UsersController","ViewUser",LoggingSeverity.Critical,e);
            return PartialView("Error");
        }
        
        return PartialView(model);
    }
    
    /// <summary>
    /// Builds the empty "add user" form for the AWS master account and the configured region. When
    /// filtered bundles are enabled, the bundle list loaded from the master account is replaced by
    /// the region's filtered list.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.Create")]
    [HttpGet]
    public async Task<IActionResult> AddUser()
    {
        var portalConfiguration = await _configurationService.GetConfiguration();
        var awsMasterAccount = await _accountConfigurationService.GetAwsMasterAccountAsync();

        var model = new AddUserViewModel
        {
            ComputeType = await _amazonWorkspaceDetailsService.GetAvailableComputeTypes(awsMasterAccount.AccountId, portalConfiguration.Region),
            RunningMode = new List<RunningMode> { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP }
        };
        var regions = await _resourcesService.GetRegions();
        model.AutoProvision = portalConfiguration.AutoProvision;
        model.FilteredBundles = portalConfiguration.AwsBundles;
        model.Accounts = await _amazonCoreService.GetAccounts();
        model.Bundles = await _resourcesService.GetNonAmazonBundles(awsMasterAccount.AccountId, portalConfiguration.Region);
        model.Regions = regions.Select(x => x.SystemName).ToList();
        model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, awsMasterAccount.AccountId);
        model.AccountId = awsMasterAccount.AccountId;
        model.RegionId = portalConfiguration.Region;
        
        if (portalConfiguration.AutoProvision)
        {
            model.Profiles = await _configurationService.GetAutoProvisionProfiles();
        }
        if (portalConfiguration.AwsBundles)
        {
            model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
        }

        return PartialView(model);
    }
    
    /// <summary>
    /// Creates the user in Active Directory, optionally adds them to the auto-provision profile's
    /// group, and then creates a WorkSpace either through the profile or directly from the posted
    /// form. Success returns a JSON true. Every failure goes into ModelState or model.Error, and
    /// the form lists are rebuilt before the partial view is redisplayed.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.Create")]
    [HttpPost]
    public async Task<IActionResult> AddUser(AddUserViewModel model)
    {
        var portalConfiguration = await _configurationService.GetConfiguration();
        var awsMasterAccount = await _accountConfigurationService.GetAwsMasterAccountAsync();
        // When auto-provisioning is off, this stays a freshly constructed profile, so the group
        // step below depends only on whether its GroupName is empty.
        var autoprovision = new AutoProvision();
        
        var directoryId = model.DirectoryId;
        var db = _dbContextFactory.CreateDbContext();
        if (model.AutoProvision)
        {
            autoprovision = await db.AutoProvision
                .Include(x => x.Directories)
                .FirstOrDefaultAsync(x => x.Id == model.ProfileId);
            // With auto-provision on, the profile's directory replaces the posted DirectoryId.
            // This choice drives which directory account supplies the AD credentials and the OU.
            directoryId = autoprovision!.DirectoryId;
        }
        var directory = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryId);
        
        var createPath = portalConfiguration.Forest
            ? directory!.DefaultOu
            : portalConfiguration.DefaultUserOU;
        // Regions are read while this context is still open because they are needed for the
        // redisplay at the end. The context is then disposed before the slow AD work, and a new
        // one is created later for provisioning.
        var regions = await db.Regions.ToListAsync();
        await db.DisposeAsync();
        
        // In forest mode the domain, OU, bind account and password all come from the selected
        // directory's stored account. Otherwise they come from the portal-wide AD settings. Path
        // and createPath therefore always resolve to the same OU.
        var domain = portalConfiguration.Forest ? directory!.Domain : portalConfiguration.PreferredDomain;
        var path = portalConfiguration.Forest ? directory!.DefaultOu : createPath;
        var account = portalConfiguration.Forest ? directory!.Account : portalConfiguration.ADUser;
        var password = portalConfiguration.Forest ? directory!.PasswordDecrypted : portalConfiguration.ADPwdDecrypted;
        
        // A null email skips this check, because null == false is false. Only a non-null value
        // without "@" adds the error.
        if (model.Email?.Contains("@") == false)
        {
            ModelState.AddModelError("Email Address", "Invalid Email Address");
        }
        try
        {
            if (ModelState.IsValid)
            {
                try
                {
                    try
                    {
                        // The context is bound to the target OU, so Save creates the account in
                        // that container. The constructor's last argument enables the account at
                        // creation.
                        using var ctx = new PrincipalContext(ContextType.Domain, domain, path, account, password);
                        var userPrincipal = new UserPrincipal(ctx, model.UserName, model.Password, true)
                        {
                            UserPrincipalName = model.UserName,
                            Name = model.FirstName + " " + model.LastName,
                            GivenName = model.FirstName,
                            Surname = model.LastName,
                            DisplayName = model.FirstName + " " + model.LastName,
                            EmailAddress = model.Email,
                            VoiceTelephoneNumber = model.Telephone ?? string.Empty
                        };
            
                        userPrincipal.Save();
                        // The user is re-read through UserPrincipalEx after the first Save because
                        // the title is set through that type. It needs the directory object to
                        // exist before it can be updated.
                        var newUser = UserPrincipalEx.FindByIdentity(ctx, model.UserName);
                        if (!string.IsNullOrEmpty(model.JobTitle))
                        {
                            newUser.Title = model.JobTitle;
                        }
                        newUser.Save();

                        if (autoprovision != null && !string.IsNullOrEmpty(autoprovision.GroupName))
                        {
                            // The group lookup uses a context without a container path, so the
                            // group can be found anywhere in the domain, not only in the user's
                            // OU. A missing group is logged but does not stop creation.
                            using (var context = new PrincipalContext(ContextType.Domain, domain, account, password))
                            {
                                var groupName = autoprovision.GroupName;
                                var group = GroupPrincipal.FindByIdentity(context, groupName);
                                if (group != null)
                                {
                                    group.Members.Add(userPrincipal);
                                    group.Save();
                                }
                                else
                                {
                                    _loggingService.CreateErrorLog("Group Not Found. Unable to add user " + model.UserName + " to group " + autoprovision.GroupName,"UsersController","AddUser",LoggingSeverity.Critical, null);
                                }
                            }
                        }

                        _loggingService.CreateLog("Create User","User created successfully: " + model.UserName, null, model.UserName,User.Identity.Name, LoggingSeverity.Info, "UsersController", "AddUser");
                        // Blocks the request for five seconds after the AD account is saved and
                        // before the WorkSpace is requested.
                        System.Threading.Thread.Sleep(5000);
                    }
                    catch (Exception e)
                    {
                        // Any AD failure is logged in two places and rethrown with a generic
                        // message. The catch at the next level records it in ModelState, so the
                        // WorkSpace step never runs for a user that failed to save.
                        _amazonCoreService.WriteToFile("Error Adding User " + model.UserName + e.Message);
                        _loggingService.CreateErrorLog("Error creating user in Active Directory " + model.UserName + ": " + e.Message,"UsersController","AddUser",LoggingSeverity.Critical, e);
                        throw new Exception("Unable to create user in Active Directory, please check error logs");
                    }

                    try
                    {
                        if (model.AutoProvision)
                        {
                            db = _dbContextFactory.CreateDbContext();
                            await using (db)
                            {
                                // Skips provisioning when a DirectoryWorkspace row already matches
                                // this username, directory and account. The action still returns
                                // success in that case.
                                var exists = await db.DirectoryWorkspaces.Where(x =>
                                    x.Username == model.UserName && x.DirectoryId == autoprovision!.DirectoryId && x.Account == autoprovision.AccountId).AnyAsync();
                                if (!exists)
                                {
                                    string result;
                                    // Multi-directory profiles pass all their linked directory
                                    // ids, while single-directory profiles pass a one-item list
                                    // holding the profile's own directory. Both calls receive the
                                    // open context, which is disposed when this block ends.
                                    if (autoprovision.UseMultipleDirectories)
                                    {
                                        result = await _amazonServiceFactory.AmazonWorkspaceProvisioningService
                                            .AutoProvisionWorkSpace(model.UserName, autoprovision.DirectoryId,
                                                autoprovision.Directories.Select(d => d.DirectoryId).ToList(), autoprovision.BundleId,
                                                autoprovision.Mode,
                                                autoprovision.EncryptRoot, autoprovision.EncryptUser, autoprovision.Id, db);
                                    }
                                    else
                                    {
                                        result = await _amazonServiceFactory.AmazonWorkspaceProvisioningService
                                            .AutoProvisionWorkSpace(model.UserName, autoprovision.DirectoryId,
                                                new List<string> { autoprovision.DirectoryId }, autoprovision.BundleId, autoprovision.Mode,
                                                autoprovision.EncryptRoot, autoprovision.EncryptUser, autoprovision.Id, db);
                                    }
                                    if (result == "WorkSpace Exists")
                                    {
                                        throw new Exception("User Created But WorkSpace Already Exists");
                                    }
                                    return Json(new AjaxResult<bool>(true));
                                }
                            }
                            return Json(new AjaxResult<bool>(true));
                        }
                        else
                        {
                            // The direct path builds a client for the posted region from the SDK's
                            // default credential chain rather than through the client factory, and
                            // sends exactly one WorkspaceRequest.
                            AmazonWorkSpacesClient amazonWorkSpacesClient = new AmazonWorkSpacesClient(RegionEndpoint.GetBySystemName(model.RegionId));
                            List<WorkspaceRequest> workspaceRequests = new List<WorkspaceRequest>();
                            var properties = new WorkspaceProperties
                            {
                                ComputeTypeName = (Compute)model.Type,
                                RunningMode = (RunningMode)model.Mode,
                            };
                            // The encryption key and the per-volume flags are only set when at
                            // least one volume is to be encrypted. Otherwise the request carries
                            // no encryption fields.
                            if(model.EncryptRoot || model.EncryptUser)
                            {
                                workspaceRequests.Add(new WorkspaceRequest
                                {
                                    BundleId = model.BundleId,
                                    DirectoryId = model.DirectoryId,
                                    UserName = model.UserName,
                                    WorkspaceProperties = properties,
                                    VolumeEncryptionKey = "alias/aws/workspaces",
                                    RootVolumeEncryptionEnabled = model.EncryptRoot,
                                    UserVolumeEncryptionEnabled = model.EncryptUser
                                });
                            }
                            else
                            {
                                workspaceRequests.Add(new WorkspaceRequest
                                {
                                    BundleId = model.BundleId,
                                    DirectoryId = model.DirectoryId,
                                    UserName = model.UserName,
                                    WorkspaceProperties = properties,
                                });
                            }

                            var createRequest = new CreateWorkspacesRequest()
                            {
                                Workspaces = workspaceRequests
                            };

                            var workspaces = await amazonWorkSpacesClient.CreateWorkspacesAsync(createRequest);
                            var reason = "";
                            // With one request sent, any failed entry means this user's WorkSpace
                            // was not created. Its message is put into the exception text that
                            // finally reaches ModelState.
                            if (workspaces.FailedRequests.Count >= 1)
                            {
                                var failed = workspaces.FailedRequests.FirstOrDefault();
                                reason = failed!.ErrorMessage;
                                throw new Exception("User Created But WorkSpace Creation Failed: " + reason);
                            }
                            else
                            {
                                // On success the first pending request carries the new WorkSpace
                                // id, which is logged against the user.
                                var pending = workspaces.PendingRequests.FirstOrDefault();
                                _loggingService.CreateLog("Create WorkSpace", "WorkSpace created for user (" + model.UserName + "): " + pending!.WorkspaceId,pending.WorkspaceId,model.UserName,User.Identity.Name, LoggingSeverity.Info, "UsersController", "AddUser");
                            }
                            return Json(new AjaxResult<bool>(true));
                        }
                    }
                    catch (Exception e)
                    {
                        _loggingService.CreateErrorLog("Error provisioning workspace for user " + model.UserName + ": " + e.Message,"UsersController","AddUser",LoggingSeverity.Critical, e);
                        throw new Exception("Error provisioning workspace for user, please check error logs");
                    }
                }
                catch (Exception e)
                {
                    ModelState.AddModelError(string.Empty, e.Message);
                }
            }
            else
            {
                ModelState.AddModelError(string.Empty, "Invalid data provided");
                // Flattens the validation errors into lines of the form "Key: first error, second
                // error", keeping only entries that have errors.
                model.Errors = ModelState.Where(ms => ms.Value.Errors.Any()).Select(ms => ms.Key + ": " + string.Join(", ", ms.Value.Errors.Select(e => e.ErrorMessage))).ToList();
            }
        }
        catch (Exception e)
        {
            model.Error = e.Message;
            _loggingService.CreateErrorLog(e.Message,"UsersController","AddUser",LoggingSeverity.Critical, e);
        }
        // The form lists are rebuilt on every non-success path, whether validation failed or an
        // exception occurred, so the redisplayed partial has its dropdowns. As in the GET action,
        // filtered bundles replace the master-account bundles when enabled.
        model.ComputeType = await _amazonWorkspaceDetailsService.GetAvailableComputeTypes(awsMasterAccount.AccountId, portalConfiguration.Region);
        model.RunningMode = new List<RunningMode> { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP };
        model.AutoProvision = portalConfiguration.AutoProvision;
        model.FilteredBundles = portalConfiguration.AwsBundles;
        model.Accounts = await _amazonCoreService.GetAccounts();
        model.Bundles = await _resourcesService.GetNonAmazonBundles(awsMasterAccount.AccountId, portalConfiguration.Region);
        model.Regions = regions.Select(x => x.SystemName).ToList();
        model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, awsMasterAccount.AccountId);
        if (portalConfiguration.AutoProvision)
        {
            model.Profiles = await _configurationService.GetAutoProvisionProfiles();
        }
        if (portalConfiguration.AwsBundles)
        {
            model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
        }

        return PartialView(model);
    }

    /// <summary>
    /// Used by the form to reload directories when account or region changes. Any exception yields
    /// an empty JSON array rather than an error status.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetDirectoriesForAccount(string accountId, string regionId)
    {
        var response = new List<Models.Directory>();
        try
        {
            response = await _resourcesService.GetWorkSpacePersonalDirectories(regionId, accountId);
            return Json(response);
        }
        catch
        {
            return Json(response);
        }
    }

    /// <summary>
    /// Returns the bundles for the chosen account and region. Any exception yields an empty JSON
    /// array.
    /// </summary>
    public async Task<IActionResult> GetBundlesForAccount(string accountId, string regionId)
    {
        var response = new List<Bundle>();
        try
        {
            response = await _resourcesService.GetBundles(accountId, regionId);
            return Json(response);
        }
        catch
        {
            return Json(response);
        }
    }

    /// <summary>
    /// Builds the "create WorkSpace" form for an existing user, whose qualified username arrives as
    /// id. The lists default to the master account and configured region.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.Create")]
    [HttpGet]
    public async Task<IActionResult> CreateWorkspace(string id)
    {
        var portalConfiguration = await _configurationService.GetConfiguration();
        var awsMasterAccount = await _accountConfigurationService.GetAwsMasterAccountAsync();

        var model = new CreateWorkspaceViewModel
        {
            ComputeType = await _amazonWorkspaceDetailsService.GetAvailableComputeTypes(awsMasterAccount.AccountId, portalConfiguration.Region),
            RunningMode = new List<RunningMode> { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP }
        };
        var regions = await _resourcesService.GetRegions();
        model.UserName = id;
        model.AutoProvision = portalConfiguration.AutoProvision;
        model.FilteredBundles = portalConfiguration.AwsBundles;
        model.Accounts = await _amazonCoreService.GetAccounts();
        model.Bundles = await _resourcesService.GetNonAmazonBundles(awsMasterAccount.AccountId, portalConfiguration.Region);
        model.Regions = regions.Select(x => x.SystemName).ToList();
        model.Directorys = await _resourcesService.GetDirectories(portalConfiguration.Region, awsMasterAccount.AccountId);
        model.AccountId = awsMasterAccount.AccountId;
        model.RegionId = portalConfiguration.Region;
        if (portalConfiguration.AutoProvision)
        {
            model.Profiles = await _configurationService.GetAutoProvisionProfiles();
        }
        if (portalConfiguration.AwsBundles)
        {
            model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
        }
        
        return PartialView(model);
    }

    /// <summary>
    /// Queues WorkSpace creation for an existing user as a Hangfire job and answers with a JSON
    /// true right away. The JSON does not report whether the job later succeeds.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.Create")]
    [HttpPost]
    public async Task<IActionResult> CreateWorkspace(CreateWorkspaceViewModel model)
    {
        var portalConfiguration = await _configurationService.GetConfiguration();
        var awsMasterAccount = await _accountConfigurationService.GetAwsMasterAccountAsync();
        model.ComputeType = await _amazonWorkspaceDetailsService.GetAvailableComputeTypes(awsMasterAccount.AccountId, portalConfiguration.Region);
        model.RunningMode = new List<RunningMode> { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP };
        var regions = await _resourcesService.GetRegions();
        model.AutoProvision = portalConfiguration.AutoProvision;
        model.FilteredBundles = portalConfiguration.AwsBundles;
        model.Accounts = await _amazonCoreService.GetAccounts();
        // Bundles and directories are loaded for the posted account and region. The two
        // assignments below then overwrite AccountId and RegionId with the master account and
        // configured region, so this order decides which values the lists use.
        model.Bundles = await _resourcesService.GetNonAmazonBundles(model.AccountId, model.RegionId);
        model.Regions = regions.Select(x => x.SystemName).ToList();
        model.Directorys = await _resourcesService.GetWorkSpacePersonalDirectories(model.RegionId, model.AccountId);
        model.AccountId = awsMasterAccount.AccountId;
        model.RegionId = portalConfiguration.Region;
        if (portalConfiguration.AutoProvision)
        {
            model.Profiles = await _configurationService.GetAutoProvisionProfiles();
        }
        if (portalConfiguration.AwsBundles)
        {
            model.Bundles = await _resourcesService.GetFilteredBundles(portalConfiguration.Region);
        }
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var config = await db.PortalConfiguration.FirstOrDefaultAsync();
            // A chosen profile overrides the posted bundle, running mode, encryption flags and
            // directory. The Find call throws if the id does not exist, and the catch redisplays
            // the form.
            if (model.ProfileId.HasValue)
            {
                var profile = db.AutoProvision.Find(model.ProfileId.Value);
                model.BundleId = profile!.BundleId;
                model.Mode = profile.Mode;
                model.EncryptRoot = profile.EncryptRoot;
                model.EncryptUser = profile.EncryptUser;
                model.DirectoryId = profile.DirectoryId;
            }
            // The email defaults to the signed-in portal user's name and is replaced by the AD
            // user's email only when that email is non-empty.
            model.Email = User.Identity.Name;
            var adUserResult = FindUserbyUsername(model.UserName, model.DirectoryId);
            if (adUserResult is { Email.Length: > 0 })
            {
                model.Email = adUserResult.Email;
            }
            
            // Hangfire evaluates these arguments now and stores them with the job on the "aws-api"
            // queue. The job therefore receives the initiator name and model values as they are at
            // this moment, not at the time it runs.
            BackgroundJob.Enqueue("aws-api", () =>  _amazonServiceFactory.AmazonWorkspaceLifecycleService.CreateWorkspaceFromBundle(model.UserName, User.Identity.Name, model.DirectoryId, model.BundleId, model.Mode, model.Email, model.EncryptRoot, model.EncryptUser, model.ProfileId));
            return Json(new AjaxResult<bool>(true));
        }
        catch (Exception e)
        {
            ModelState.AddModelError("", e.Message);
            return PartialView(model);
        }
    }
    
    /// <summary>
    /// Looks up one AD user by the part after the last backslash and returns their names and email.
    /// In forest mode it binds with the directory's stored account; otherwise it uses the
    /// portal-wide AD account. The returned UserName is rebuilt as NETBIOS\samAccountName.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.View")]
    private ADUser FindUserbyUsername(string searchQuery, string directoryid)
    {
        var db = _dbContextFactory.CreateDbContext();
        var config = db.PortalConfiguration.FirstOrDefault()!;
        var netbios = "";
        var password = "";
        var account = "";
        if (config.Forest)
        {
            var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directoryid);
            account = directoryAccount!.Account;
            password = directoryAccount.PasswordDecrypted;
            netbios = directoryAccount.NetBios;
        }
        else
        {
            netbios = config.NetBiosName;
            account = config.ADUser;
            password = config.ADPwdDecrypted;
        }
        var username = searchQuery.Substring(searchQuery.LastIndexOf("\\", StringComparison.Ordinal) + 1);
        var ctx = new PrincipalContext(ContextType.Domain, netbios, account, password);
        // A user that is not found makes FindByIdentity return null, so building ADUser throws.
        // CreateWorkspace catches that and shows it as a model error.
        var user = UserPrincipal.FindByIdentity(ctx, username);
        var adUser = new ADUser
        {
            UserName = netbios + "\\" + user.SamAccountName,
            DisplayName = user.DisplayName,
            FirstName = user.GivenName,
            LastName = user.Surname,
            Email = user.EmailAddress
        };
        db.Dispose();
        return adUser;
    }

    /// <summary>
    /// Opens the copy form pre-filled with the source user, bundle, directory and account. It also
    /// looks up the source's DirectoryWorkspace row, whose id lets the POST copy that WorkSpace's
    /// tags. The id stays 0 when no row matches.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.CopyWorkSpace")]
    public ActionResult CopyWorkSpace(string userToCopy, string bundleId, string directoryId, string account)
    {
        
        var runningMode = new List<RunningMode>
        {
            RunningMode.ALWAYS_ON,
            RunningMode.AUTO_STOP
        };
        var model = new AddUserViewModel
        {
            OriginalSamAccount = userToCopy,
            BundleId = bundleId,
            DirectoryId = directoryId,
            RunningMode = runningMode,
            AccountId = account
        };

        using (var db = _dbContextFactory.CreateDbContext())
        {
            var workspace = db.DirectoryWorkspaces.Where(x => x.DirectoryId == directoryId && x.Username == userToCopy).FirstOrDefault();
            if (workspace != null)
            {
                model.DirectoryWorkspaceId = workspace.DirectoryWorkspaceId;
            }
        }
        
        return PartialView(model);
    }

    /// <summary>
    /// Copies an existing AD user into a new account. It records a PortalTask holding a generated
    /// password, copies the source WorkSpace's tags onto the task, creates the AD user in the
    /// source's OU, adds it to every group of the source, and copies company, department and title.
    /// The user is only created when the domain is integrated: a forest directory whose AWS account
    /// is AD-integrated, or a portal with an AD user configured.
    /// </summary>
    [Authorize(Policy = "Permissions.Users.CopyWorkSpace")]
    [HttpPost]
    public async Task<IActionResult> CopyWorkSpace(AddUserViewModel model)
    {
        Models.UserPrincipalEx newUserDetail = null;
        var runningMode = new List<RunningMode>();
        var dirId = -1;
        var thistask = -1;
        // The password is generated below rather than posted, so its validation entry is dropped
        // before the validity check.
        ModelState.Remove(nameof(model.Password));
        if (ModelState.IsValid)
        {
            try
            {
                var ctx = new PrincipalContext(ContextType.Domain);
                var isIntegrated = false;
                var sourceDomain = "";
                var sourcePassword = "";
                var netbios = "";
                using (var db = _dbContextFactory.CreateDbContext())
                {
                    var portalConfiguration = db.PortalConfiguration.FirstOrDefault();
                    // In forest mode, integration depends on the AWS account's ADIntegrated flag
                    // and the bind uses the directory's stored account. Lookup failures are logged
                    // and leave isIntegrated false, which ends in "Domain Not Integrated".
                    if (portalConfiguration.Forest)
                    {
                        try
                        {
                            var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == model.DirectoryId);
                            var amazonAccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == model.AccountId);
                            if (amazonAccount.ADIntegrated)
                            {
                                ctx = new PrincipalContext(ContextType.Domain, directoryAccount.NetBios,
                                    directoryAccount.Account, directoryAccount.PasswordDecrypted);
                                isIntegrated = true;
                                // Despite its name, sourceDomain holds the bind account name. It
                                // is passed as the username when the OU-scoped context is created
                                // below.
                                sourceDomain = directoryAccount.Account;
                                sourcePassword = directoryAccount.PasswordDecrypted;
                                netbios = directoryAccount.NetBios;
                            }
                        }
                        catch (Exception e)
                        {
                            _loggingService.CreateErrorLog($"Unable to copy user (original: {model.OriginalSamAccount}, new: {model.UserName}): {e.Message}", "AmazonWorkSpaceProvisioningService", "AutoProvisionWorkSpace", LoggingSeverity.Critical, e);
                        }
                    }
                    else
                    {
                        try
                        {
                            var adInt = !string.IsNullOrEmpty(portalConfiguration.ADUser);

                            if (adInt)
                            {
                                ctx = new PrincipalContext(ContextType.Domain, portalConfiguration.NetBiosName,
                                    portalConfiguration.ADUser, portalConfiguration.ADPwdDecrypted);
                                isIntegrated = true;
                                sourceDomain = portalConfiguration.ADUser;
                                sourcePassword = portalConfiguration.ADPwdDecrypted;
                                netbios = portalConfiguration.NetBiosName;
                            }
                        }
                        catch (Exception e)
                        {
                            _loggingService.CreateErrorLog($"Unable to copy user (original: {model.OriginalSamAccount}, new: {model.UserName}): {e.Message}", "UsersController", "CopyWorkSpace", LoggingSeverity.Critical, e);
                        }
                    }
                }
                
                if (isIntegrated)
                {
                    var qualifiedUserName = netbios + "\\" + model.UserName;
                    // A match on NETBIOS\newname stops the copy before anything is written, so an
                    // existing account is never overwritten.
                    var userExists = UserPrincipal.FindByIdentity(ctx, qualifiedUserName);
                    if (userExists != null)
                    {
                        ModelState.AddModelError(string.Empty, "Username Already In Use");
                        runningMode.Add(RunningMode.ALWAYS_ON);
                        runningMode.Add(RunningMode.AUTO_STOP);
                        model.RunningMode = runningMode;
                        return View(model);
                    }

                    var orig = model.OriginalSamAccount;
                    var srcDetails = UserPrincipal.FindByIdentity(ctx, orig);
                    if (srcDetails == null)
                    {
                        ModelState.AddModelError(string.Empty, "Source Account does not exist");
                        runningMode.Add(RunningMode.ALWAYS_ON);
                        runningMode.Add(RunningMode.AUTO_STOP);
                        model.RunningMode = runningMode;
                        return View(model);
                    }
                    var de = srcDetails.GetUnderlyingObject() as DirectoryEntry;
                    var dn = srcDetails.DistinguishedName;
                    var sam = srcDetails.SamAccountName;
                    // Removes the source's own RDN from its distinguished name to get its parent
                    // container. For "CN=Ann Lee,OU=Staff,DC=corp,DC=local" with Name "CN=Ann
                    // Lee", dnPath is "OU=Staff,DC=corp,DC=local", so the new user is created
                    // beside the source.
                    var dnPath = dn.Replace(de.Name + ",", "");

                    // The generated password is 10 characters, for example "qwer4821XZ". It is
                    // stored on the task and set on the new account.
                    var password = RandomPassword(12);
                    var ctxnew = new PrincipalContext(
                        ContextType.Domain,
                        ctx.Name,
                        dnPath,
                        sourceDomain,
                        sourcePassword);

                    var newUser = new UserPrincipal(ctxnew, model.UserName, password, true)
                    {
                        UserPrincipalName = model.UserName,
                        Name = model.FirstName + " " + model.LastName,
                        GivenName = model.FirstName ?? string.Empty,
                        Surname = model.LastName ?? string.Empty,
                        DisplayName = model.FirstName + " " + model.LastName,
                        EmailAddress = model.Email ?? string.Empty,
                        HomeDrive = srcDetails.HomeDrive ?? null,
                        VoiceTelephoneNumber = model.Telephone ?? null,
                        SamAccountName = model.UserName,
                        Enabled = true
                    };

                    // The initiator's display name and email are taken from the AD user whose
                    // email matches the portal login name. If no match is found, reading them
                    // throws, and the outer catch reports it.
                    var taskUser = _activeDirectoryService.FindByEmail(ctx, User.Identity.Name);

                    // The task is saved at step 0 before the AD account exists, so its id is
                    // available for the tag rows and for UpdateTask.
                    var task = await _taskService.Add(new PortalTask
                    {
                        UserName = model.UserName,
                        CopyUser = true,
                        UserToCopy = model.OriginalSamAccount,
                        FirstName = model.FirstName,
                        Surname = model.LastName,
                        Email = model.Email,
                        DirectoryId = model.DirectoryId,
                        BundleId = model.BundleId,
                        RunningMode = model.Mode,
                        EncryptRoot = model.EncryptRoot,
                        EncryptUser = model.EncryptUser,
                        Step = 0,
                        UserCreated = false,
                        WorkSpaceCreated = false,
                        EmailSent = false,
                        Completed = false,
                        Initiator = taskUser.DisplayName,
                        InitiatorEmail = taskUser.EmailAddress,
                        Password = password,
                        CreateUser = true,
                        CreateWorkpace = true,
                        UpdateTime = DateTime.Now,
                        JobTitle = model.JobTitle,
                        Department = srcDetails.GetProperty("department") ?? string.Empty,
                        Company = srcDetails.GetProperty("company") ?? string.Empty,
                        Account = model.AccountId
                    });
                    thistask = task.Id;
                    _loggingService.CreateLog("Copy WorkSpace", $"Copy WorkSpace task created (original: {model.OriginalSamAccount}, new: {model.UserName})", null, model.UserName ,User.Identity.Name, LoggingSeverity.Info, "UsersController", "CopyWorkSpace");
                    // Tags are copied only when the GET form found a source WorkSpace row. Its
                    // stored account and region select the client used to read the live tags from
                    // AWS.
                    if (model.DirectoryWorkspaceId != 0)
                    {
                        await using var db = _dbContextFactory.CreateDbContext();
                        var srcws = db.DirectoryWorkspaces.Find(model.DirectoryWorkspaceId);
                        var wsclient = await _amazonServiceFactory.AmazonClientFactory.CreateWorkSpacesClient(srcws.Account, srcws.Region);
                        var wsTags = await _workspacesService.GetTags(srcws.WorkSpId, wsclient);
                        if (wsTags.TagList != null && wsTags.TagList.Any())
                        {
                            var newTags = new List<TaskTag>();
                            foreach (var tag in wsTags.TagList)
                            {
                                var newTag = new TaskTag
                                {
                                    TaskId = thistask,
                                    TagName = tag.Key,
                                    TagValue = tag.Value
                                };
                                newTags.Add(newTag);
                            }
                            db.TaskTags.AddRange(newTags);
                            await db.SaveChangesAsync();
                        }
                    }

                    // dirId starts at 1 and becomes 3 or -1 from UpdateTask. An exception from
                    // Save or UpdateTask is caught here and the method goes on to the group step.
                    dirId = 1;
                    try
                    {
                        newUser.Save();
                        dirId = UpdateTask(thistask);
                    }
                    catch (Exception)
                    {
                    }
                    System.Threading.Thread.Sleep(5000);
                    // Each group of the source is tried separately, so one failing group only
                    // writes a line to the file and does not stop the rest.
                    foreach (GroupPrincipal gp in srcDetails.GetGroups())
                    {
                        try
                        {
                            gp.Members.Add(newUser);
                            gp.Save();
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile(e.Message + DateTime.Now);
                        }
                    }

                    // Company and department are copied only when the source has non-empty values.
                    // An error while saving them redisplays the form, even though the account and
                    // groups already exist.
                    newUserDetail = UserPrincipalEx.FindByIdentity(ctx, model.UserName);
                    if (newUserDetail != null)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(srcDetails.GetProperty("company")))
                            {
                                newUserDetail.Company = srcDetails.GetProperty("company");
                            }

                            if (!string.IsNullOrEmpty(srcDetails.GetProperty("department")))
                            {
                                newUserDetail.Department = srcDetails.GetProperty("department");
                            }

                            if (!string.IsNullOrEmpty(model.JobTitle))
                            {
                                newUserDetail.Title = model.JobTitle;
                            }
                            
                            newUserDetail.Save();
                        }
                        catch (Exception e)
                        {
                            runningMode = new List<RunningMode> { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP };
                            model.Error = e.Message;
                            ModelState.AddModelError(string.Empty, e.Message);
                            return View(model);
                        }
                    }

                    return Json(new AjaxResult<bool>(true));
                }
                ModelState.AddModelError(string.Empty, "Domain Not Integrated");
                runningMode.Add(RunningMode.ALWAYS_ON);
                runningMode.Add(RunningMode.AUTO_STOP);
                model.RunningMode = runningMode;
                return View(model);
            }
            catch (Exception e)
            {
                ModelState.AddModelError(string.Empty, e.Message);
                return View(model);
            }
        }

        runningMode.Add(RunningMode.ALWAYS_ON);
        runningMode.Add(RunningMode.AUTO_STOP);
        model.RunningMode = runningMode;
        return View(model);
    }
    
    
    /// <summary>
    /// Builds the password from three random parts: 4 lowercase letters, a number from 1000 to 9998
    /// (GetInt32 excludes its upper bound), then 2 uppercase letters. The total is always 10
    /// characters, whatever size is passed.
    /// </summary>
    private string RandomPassword(int size = 0)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(RandomString(4, true));
        builder.Append(RandomNumber(1000, 9999));
        builder.Append(RandomString(2));
        return builder.ToString();
    }

    private int RandomNumber(int min, int max)
    {
        // Draws from the cryptographic generator, with min inclusive and max exclusive.
        return RandomNumberGenerator.GetInt32(min, max);
    }

    private string RandomString(int size, bool lowerCase = false)
    {
        var builder = new StringBuilder();
        char ch;
        for (int i = 0; i < size; i++)
        {
            // GetInt32(26) returns 0 to 25, and adding 65 maps it onto 'A' to 'Z'. For example, 7
            // gives 72, which is 'H'.
            ch = Convert.ToChar(RandomNumberGenerator.GetInt32(26) + 65);
            builder.Append(ch);
        }
        if (lowerCase)
        {
            return builder.ToString().ToLower();
        }
        return builder.ToString();
    }
    
    public int UpdateTask(int id)
    {
        try
        {
            using (var db = _dbContextFactory.CreateDbContext())
            {
                var task = db.PortalTasks.Find(id);
                var samName = System.Environment.UserDomainName + "\\" + task.UserName;
                var newCtx = new PrincipalContext(ContextType.Domain, System.Environment.UserDomainName);
                var newUserExists = UserPrincipal.FindByIdentity(newCtx, samName);
                if(newUserExists != null)
                {
                    task.Step = 3;
                    task.UserCreated = true;
                    db.SaveChanges();
                    return 3;
                }
                else
                {
                    return -1;
                }
            }
        }
        catch (Exception)
        {
            return -1;
        }

    }
}
