/*
 * Serves the portal's administration screens for AWS accounts, directory domains, auto-provision
 * profiles, fixed tags, branding, password policy text, EC2 schedules and instance types, and the
 * tabbed settings page. GET actions load entities through the injected services and pass them to
 * views or partials. POST actions copy the posted model onto a fetched or new entity, persist it
 * and log the change under User.Identity.Name. Each SaveChanges action snapshots the fields it may
 * change, overwrites them, saves, then diffs old against new with AddChange into one log line.
 * Settings also recomputes and stores licensing state on every load.
 */
using Amazon.WorkSpaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Models;
using Models.Dto;
using Models.Helpers;
using Services;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using WSM.Filters;
using WSM.ViewModels.Configuration;
using WSM.ViewModels.Options;

namespace WSM.Controllers;

/// <summary>
/// The class-level Authorize demands a signed-in user for every action, including those without a
/// policy of their own. ServiceFilter makes MVC resolve ConfigurationCheckFilter from dependency
/// injection, so that filter has to be registered in the container before any action here can run.
/// </summary>
[Authorize]
[ServiceFilter( typeof( ConfigurationCheckFilter ) )]
public class ConfigurationController : WsmController
{
    /// <summary>
    /// The services are assigned once in the constructor and only read afterwards. The core service
    /// is used here to list accounts, to send the SMTP test mail and to write licence failures to a
    /// file.
    /// </summary>
    private readonly IAmazonCoreService _amazonCoreService;
    /// <summary>
    /// Used only for the bulk tag delete, and to refresh bundles after the bundle setting changes
    /// in SaveChangesAws.
    /// </summary>
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    private readonly IConfigurationService _configurationService;
    private readonly IResourcesService _resourcesService;
    private readonly IUserService _userService;
    /// <summary>
    /// Only consulted in Settings, where its WorkSpaces count is both sent with the licence request
    /// and shown as licences in use.
    /// </summary>
    private readonly IWorkspacesService _workspaceService;
    private readonly IWorkspacesWebService _workspaceWebService;
    /// <summary>
    /// Only used by the EditDomain GET, to list KMS keys when the custom KMS key setting is on.
    /// </summary>
    private readonly IActiveDirectoryService _activeDirectoryService;
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Only called after the auto compute-type settings are saved, through
    /// UpdateHangFireScheduling.
    /// </summary>
    private readonly ITaskService _taskService;


    /// <summary>
    /// The user, configuration, WorkSpaces and logging services come from the shared
    /// IServiceBundle, which is also handed to the WsmController base. The other six dependencies
    /// are injected one by one.
    /// </summary>
    public ConfigurationController( IServiceBundle serviceBundle, IAmazonCoreService amazonCoreService, IAmazonServiceFactory amazonServiceFactory, IResourcesService resourcesService, IActiveDirectoryService activeDirectoryService, IWorkspacesWebService workspacesWebService, ITaskService taskService )
     : base( serviceBundle )
    {
        _userService = serviceBundle.UserService;
        _configurationService = serviceBundle.ConfigurationService;
        _workspaceService = serviceBundle.WorkspacesService;
        _workspaceWebService = workspacesWebService;
        _amazonCoreService = amazonCoreService;
        _amazonServiceFactory = amazonServiceFactory;
        _resourcesService = resourcesService;
        _activeDirectoryService = activeDirectoryService;
        _loggingService = serviceBundle.LoggingService;
        _taskService = taskService;
    }

    // Get
    [HttpGet]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddAccount()
    {
        var model = new EditAccountViewModel();
        // The COVersion dropdown options are a fixed literal list. The EditAccount GET builds the
        // identical list, so a new entry has to go into both places, or the add and edit forms
        // will offer different choices.
        model.COVersions = new List<string>() { "2.9.x", "2.8.x", "2.7.x", "2.6.x", "2.5", "2.4", "2.3" };
        // The add form names the EditAccount partial explicitly so that add and edit share one
        // view. The fresh model leaves Id and MasterAccount at their default values.
        return PartialView( "EditAccount", model );
    }

    // POST
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task AddAccount( EditAccountViewModel model )
    {
        // This action returns a bare Task, so a successful save answers with an empty 200 response
        // and any exception from the service propagates to the pipeline rather than coming back as
        // JSON. Posted fields are copied one to one, with the model's RoleToAssume going into the
        // entity's RoleToAssum. MasterAccount is not set on add.
        var account = new AWSAccount()
        {
            AccountId = model.AccountId,
            ADIntegrated = model.ADIntegrated,
            AliasName = model.AliasName,
            AppStream = model.AppStream,
            AppStreamGrpContext = model.AppStreamSettings,
            AppStreamSettings = model.AppStreamSettings,
            CostBucket = model.CostBucket,
            CostOptimizer = model.CostOptimizer,
            COVersion = model.COVersion,
            DefaultRegion = model.DefaultRegion,
            DryRun = model.DryRun,
            LogGroup = model.LogGroup,
            RoleToAssum = model.RoleToAssume,
            WorkSpaces = model.WorkSpaces,
            AppStreamBucket = model.AppStreamBucket
        };
        // The audit entry is written before AddAwsAccount is awaited, so if the insert throws, the
        // log still records the account as added.
        _loggingService.CreateLog( "Add Account", $"Account added ({model.AccountId})", null, null, User.Identity.Name );
        await _configurationService.AddAwsAccount( account );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddDomain()
    {
        // Builds the add-domain form from the directories the resources service reports, minus any
        // already tied to a stored directory account.
        var model = new EditDomainViewModel();
        var directories = await _resourcesService.GetDirectories();
        var directoryAccounts = await _configurationService.GetDirectoryAccounts();

        // Filter out any directories that are already in use
        directories = directories.Where( x => !directoryAccounts.Any( y => y.DirectoryId == x.DirectoryId ) ).ToList();
        // After the filter, a directory list of d-1, d-2 and d-3, where d-2 already has a
        // directory account, leaves d-1 and d-3. The same directory therefore cannot be offered
        // twice by this form.
        model.Directories = directories;

        // if only one directory, get the computer ou from AWS Control Tower OR from last WorkSpace Provisioned
        if( directories.Count == 1 )
        {
            // The OU is looked up only when exactly one directory remains, so FirstOrDefault
            // cannot return null here. The directory's owning account is fetched first because
            // GetComputerOuFromAWS takes both the directory and the account.
            var account = await _resourcesService.GetAWSAccount( directories.FirstOrDefault().AccountId );
            ( string, bool ) domainOus = await _configurationService.GetComputerOuFromAWS( directories.FirstOrDefault(), account );
            // Only the string half of the tuple is used and its boolean is ignored. The one OU
            // seeds both the WorkSpaces directory OU and the default OU. With zero or several
            // directories, both fields stay empty for the user to fill.
            model.WSDirectoryOu = domainOus.Item1;
            model.DefaultOu = domainOus.Item1;
        }

        // Add and edit share the EditDomain partial, hence the explicit view name.
        return PartialView( "EditDomain", model );
    }

    // POST
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task AddDomain( EditDomainViewModel model )
    {
        // The posted password goes into PasswordDecrypted on a new DirectoryAccount. KMSKey is not
        // set on add, though EditDomain's POST writes it. Like AddAccount, this returns an empty
        // response on success and lets exceptions propagate.
        var account = new DirectoryAccount()
        {
            Account = model.Account,
            PasswordDecrypted = model.Password,
            ADIntegrated = model.ADIntegrated,
            DefaultOu = model.DefaultOu,
            DirectoryId = model.DirectoryId,
            Domain = model.Domain,
            NetBios = model.NetBios,
        };
        // Logged before AddDirectoryAccount runs, so a failed insert still leaves an 'added'
        // entry.
        _loggingService.CreateLog( "Add Domain", $"Domain added ({model.Domain})", null, null, User.Identity.Name );
        await _configurationService.AddDirectoryAccount( account );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.ApProfiles" )]
    public async Task<IActionResult> AddProfile()
    {
        // Seeds a form for a new profile. The first account from GetAccounts acts as the default,
        // and its bundles are listed for the global configured region, not for a region chosen per
        // account.
        var configuration = await _configurationService.GetConfiguration();
        var accounts = await _amazonCoreService.GetAccounts();
        // When GetAccounts returns no accounts, primaryAccount is null, and reading its AccountId
        // while building Bundles throws a NullReferenceException.
        var primaryAccount = accounts.FirstOrDefault();

        // Tags stays null because an unsaved profile has no id to look tags up by. The new
        // AutoProvision carries only the global auto-delete day counts as defaults, and Modes
        // limits the choice to ALWAYS_ON and AUTO_STOP. AutoDelete and EntraEnabled copy the
        // global flags. SaveProfile reads model.AutoDelete to decide whether to validate the day
        // counts.
        var model = new EditProfileViewModel()
        {
            Accounts = accounts,
            Directories = await _resourcesService.GetDirectories(),
            Regions = await _resourcesService.GetRegions(),
            Bundles = await _resourcesService.GetFilteredBundles( primaryAccount.AccountId, configuration.Region ),
            Modes = new List<RunningMode>() { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP },
            Tags = null,
            AutoDelete = configuration.AutoDelete,
            Profile = new AutoProvision()
            {
                AutoDeleteDays = configuration.AutoDeleteDays,
                AutoDeleteSafetyDays = configuration.AutoDeleteSafetyDays,
            },
            EntraEnabled = configuration.EntraEnabled,
        };
        return PartialView( "EditProfile", model );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddTagName()
    {
        // No view name is given, so MVC looks for a partial named after the action, AddTagName.
        var model = new AddTagNameViewModel();
        return PartialView( model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddTagName( AddTagNameViewModel model )
    {
        // Answers an AJAX caller with JSON: success true after a save, otherwise success false
        // plus the errors from the base controller's ModelStateErrors. Exceptions become a model
        // error carrying the exception message, so they reach the client in the same error list as
        // validation failures.
        try
        {
            if( ModelState.IsValid )
            {
                // The name is trimmed before it is stored, so ' Owner ' is saved as 'Owner'. The
                // log message below uses the untrimmed posted text.
                var tag = new TagName()
                {
                    Name = model.Name.Trim(),
                    FixedValues = model.FixedValues
                };
                // Saved before the log entry is written, so a failing AddTagName leaves no audit
                // entry, and its message reaches the client through the catch.
                await _configurationService.AddTagName( tag );
                _loggingService.CreateLog( "Tag Name Added", $"Tag name added ({model.Name})", null, null, User.Identity.Name );
                return Json( new { success = true } );
            }
        }
        catch( Exception e )
        {
            ModelState.AddModelError( "", e.Message );
            return Json( new { success = false, errors = ModelStateErrors() } );
        }

        // Reached only when ModelState is invalid, because both the success path and the exception
        // path return earlier.
        return Json( new { success = false, errors = ModelStateErrors() } );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddTagValue( int id )
    {
        // The id is the parent TagName's id. It is carried into the form so that the posted value
        // can be attached to that tag name.
        var model = new AddTagValueViewModel()
        {
            TagNameId = id
        };
        return PartialView( model );
    }

    // post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    [HttpPost]
    public async Task<IActionResult> AddTagValue( AddTagValueViewModel model )
    {
        try
        {
            if( ModelState.IsValid )
            {
                // The value is trimmed before saving. TagNameId comes back from the form that the
                // GET built around the parent id.
                var value = new TagValue()
                {
                    Value = model.TagValue.Trim(),
                    TagNameId = model.TagNameId
                };
                await _configurationService.AddTagValue( value );
                // Unlike the tag-name log, this entry records neither the value nor its tag, and
                // it passes empty strings where the other calls pass null.
                _loggingService.CreateLog( "Add Tag Value", "Add Tag Value", "", "", User.Identity.Name );
                return Json( new { success = true } );
            }
        }
        catch( Exception e )
        {
            ModelState.AddModelError( "", e.Message );
            return Json( new { success = false, errors = ModelStateErrors() } );
        }

        return Json( new { success = false, errors = ModelStateErrors() } );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.ApProfiles|Permissions.Configuration.ApProfilesReadonly" )]
    public async Task<IActionResult> AutoProvision()
    {
        // Lists auto-provision profiles. Each profile's DirectoryId is rewritten for display, and
        // an error is collected for any profile whose directory can no longer be found.
        var autoProvisionProfiles = await _configurationService.GetAutoProvisionList();
        var directories = await _resourcesService.GetDirectories();

        List<string> errors = new();

        // Each profile is matched against the directory list loaded once above, not fetched again
        // for each profile.
        foreach( var profile in autoProvisionProfiles )
        {
            // The match is an exact DirectoryId comparison against every directory the resources
            // service returned.
            var directory = directories.FirstOrDefault( x => x.DirectoryId == profile.DirectoryId );

            // Check for a directory alias
            if( directory != null && !string.IsNullOrEmpty( directory.DirectoryAlias ) )
            {
                // When a directory is found and has an alias, the alias is shown in place of the
                // id. This does not affect the missing-directory check below, which fires only
                // when no directory was found.
                profile.DirectoryId = directory.DirectoryAlias;
            }

            // If directory is null, it doesnt exist in any account (a profile that uses several
            // directories has no DirectoryId of its own)
            if( directory == null && profile.DirectoryId != null )
            {
                // A profile pointing at d-9, when no listed directory has that id, gets the
                // message naming d-9, and its DirectoryId becomes DELETED. No update call follows
                // in this action, so these edits shape only the model sent to the view.
                errors.Add( $"The Directory {profile.DirectoryId} is not available.  Please select an alternate WorkSpaces Directory or delete this AP Profile" );
                profile.DirectoryId = "DELETED";
            }
        }

        var model = new AutoProvisionViewModel()
        {
            Profiles = autoProvisionProfiles,
            Errors = errors,
        };

        return View( model );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Branding" )]
    public async Task<IActionResult> Branding()
    {
        // Only renders the page. Both upload actions below redirect back here after a successful
        // save.
        return View();
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Branding" )]
    public async Task<IActionResult> PortalBranding( IFormFile file )
    {
        // Check file is .png
        if( !file.FileName.EndsWith( ".png" ) )
        {
            // The extension test is a case-sensitive EndsWith on the name the client supplied, so
            // 'logo.PNG' is rejected and the file's content is not inspected. A null file makes
            // the FileName read throw. On rejection the error goes into ModelState and the view
            // for this action is rendered.
            ModelState.AddModelError( "file", "File must be of type PNG" );
            return View();
        }

        try
        {
            // The target is a fixed file name under wwwroot, built from the process working
            // directory with backslash separators. Each upload therefore replaces the previous
            // custom portal logo.
            var path = System.IO.Directory.GetCurrentDirectory() + "\\wwwroot\\media\\logos\\branding\\brand-logo-custom.png";

            // Check existing file
            if( System.IO.File.Exists( path ) )
            {
                // Forcing a collection and waiting for pending finalizers releases file handles
                // still owned by unreachable objects. This makes it less likely that File.Delete
                // fails because the old logo is still held open.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                System.IO.File.Delete( path );
            }

            // Get file path for new file
            using( var fileStream = new FileStream( path, FileMode.Create ) )
            {
                // FileMode.Create creates the file, or truncates one that exists. The using block
                // disposes the stream so the handle is released before the redirect.
                await file.CopyToAsync( fileStream );
            }

            _loggingService.CreateLog( "Change WSM branding", "The portal logo has been changed", null, null, User.Identity.Name );
            // Post-redirect-get: the browser lands on Branding, so refreshing the page does not
            // submit the upload again.
            return RedirectToAction( nameof( Branding ) );
        }
        catch( Exception )
        {
            throw;
        }
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Branding" )]
    public async Task<IActionResult> SignInBranding( IFormFile file )
    {
        // Check file is .png
        if( !file.FileName.EndsWith( ".png" ) )
        {
            // Same validation and replacement flow as PortalBranding. The two actions match line
            // for line apart from the target file name and the log text.
            ModelState.AddModelError( "file", "File must be of type PNG" );
            return View();
        }

        try
        {
            // The sign-in logo has its own fixed file name, separate from the portal logo, so the
            // two images are stored independently.
            var path = System.IO.Directory.GetCurrentDirectory() + "\\wwwroot\\media\\logos\\branding\\brand-signin-logo-custom.png";

            // Check existing file
            if( System.IO.File.Exists( path ) )
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                System.IO.File.Delete( path );
            }

            // Get file path for new file
            using( var fileStream = new FileStream( path, FileMode.Create ) )
            {
                await file.CopyToAsync( fileStream );
            }

            _loggingService.CreateLog( "Change WSM branding", "The sign-in logo has been changed", null, null, User.Identity.Name );
            return RedirectToAction( nameof( Branding ) );
        }
        catch( Exception )
        {
            throw;
        }
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> BulkDeleteTag( string tagName, string validate )
    {
        try
        {
            // The confirmation must equal the tag name exactly, by ordinal case-sensitive
            // comparison. 'CostCentre' confirmed as 'costcentre' is refused before anything is
            // deleted.
            if( tagName == validate )
            {
                // DeleteBulkTag receives the acting user's name and returns the text that is sent
                // back to the client as tagData.
                string tagData = await _amazonServiceFactory.AmazonWorkspaceTaggingService.DeleteBulkTag( tagName, User.Identity.Name );
                return Json( new { success = true, tagData } );
            }
            else
            {
                _loggingService.CreateLog( "Bulk Delete Tags", $"Bulk Delete Tags ({tagName})", null, null, User.Identity.Name );
                return Json( new { success = false, tagData = "Tag name and confirmation do not match" } );
            }
        }
        catch( Exception )
        {
            // Any failure, including one thrown from DeleteBulkTag, is reduced to a fixed message.
            // The exception is neither logged nor returned.
            return Json( new { success = false, tagData = "An error occurred whilst bulk deleting the tag" } );
        }
    }

    /// <summary>
    /// Deletes one profile and returns to the list. The antiforgery token must come with the POST,
    /// or MVC rejects the request with a 400 before the action runs.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.ApProfiles" )]
    public async Task<IActionResult> DeleteProfile( int id )
    {
        // The profile is read before RemoveProfile so that its GroupName is still available for
        // the log. An unknown id gives null, and the log line then throws after the delete call
        // has already run.
        var profile = await _configurationService.GetAutoProvisionProfile( id );
        await _configurationService.RemoveProfile( id );
        _loggingService.CreateLog( "AutoProvision Profile Removed", $"AutoProvision profile ({profile.GroupName}) has been removed", null, null, User.Identity.Name );
        return RedirectToAction( "AutoProvision" );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.CustomPassword" )]
    public async Task<IActionResult> DomainPasswordPolicy( int? id, bool? newEntry )
    {
        // Loads all policies once. The selected policy is then found in that list in memory, not
        // by a separate lookup.
        var passwordPolicies = await _configurationService.GetCustomPasswords();

        var model = new DomainPasswordViewModel()
        {
            CustomPasswords = passwordPolicies
        };

        // Null and 0 both mean a blank new-entry form, so a link with id=0 behaves like one with
        // no id at all.
        if( id != null && id != 0 )
        {
            // An id that is neither null nor 0 but matches no policy leaves policy null, and the
            // field copy throws. NewEntry is false on this path and true in the else branch.
            var policy = passwordPolicies.FirstOrDefault( x => x.Id == id );
            model.PageTital = policy.PageTital;
            model.Subject = policy.Subject;
            model.EmailText = policy.EmailText;
            model.ButtonText = policy.ButtonText;
            model.CurrentPassword = policy.CurrentPassword;
            model.PasswordText = policy.PasswordText;
            model.NewPassword = policy.NewPassword;
            model.ConfirmPassword = policy.ConfirmPassword;
            model.Domain = policy.Domain;
            model.Id = policy.Id;
            model.LowerCase = policy.LowerCase;
            model.UpperCase = policy.UpperCase;
            model.Number = policy.Number;
            model.SpecialChar = policy.SpecialChar;
            model.PasswordLengthText = policy.PasswordLengthText;
            model.PasswordLength = policy.PasswordLength;
            model.InstructionText = policy.InstructionText;
            model.NewEntry = false;
        }
        else
        {
            model.NewEntry = true;
        }

        return View( model );
    }
    // Post
    [Authorize( Policy = "Permissions.Configuration.CustomPassword" )]
    [HttpPost]
    public async Task<IActionResult> DomainPasswordPolicy( DomainPasswordViewModel model )
    {
        // When the model is valid, a CustomPassword is created or updated and the browser is
        // redirected to the GET with its id. When it is invalid, the policy list is loaded again,
        // since it is not part of the post, and the form is shown again.
        if( ModelState.IsValid )
        {
            CustomPassword existingEntry;
            // A posted Id whose record no longer exists also yields null, so the branch below
            // creates a new policy rather than failing.
            if( model.Id != null )
                existingEntry = await _configurationService.GetCustomPassword( (int)model.Id );
            else
                existingEntry = null;

            if( existingEntry == null )
            {
                // Both create and update write only Subject, EmailText, PasswordText and Domain.
                // The other texts and character-class flags that the GET loads are not copied from
                // the model by this action.
                existingEntry = new CustomPassword()
                {
                    Subject = model.Subject,
                    EmailText = model.EmailText,
                    PasswordText = model.PasswordText,
                    Domain = model.Domain
                };
                await _configurationService.AddCustomPassword( existingEntry );
                _loggingService.CreateLog( "Domain Password Policy", $"Domain Password Policy ({model.Domain})", null, null, User.Identity.Name );
            }
            else
            {
                existingEntry.Subject = model.Subject;
                existingEntry.EmailText = model.EmailText;
                existingEntry.PasswordText = model.PasswordText;
                existingEntry.Domain = model.Domain;

                await _configurationService.UpdateCustomPassword( existingEntry );
                _loggingService.CreateLog( "Update Domain Password Policy", $"Update Domain Password Policy ({model.Domain})", null, null, User.Identity.Name );
            }

            // The id comes from existingEntry after the add or update. For a new policy it is
            // whatever value AddCustomPassword leaves on the object.
            return RedirectToAction( nameof( DomainPasswordPolicy ), new { id = existingEntry.Id } );
        }
        else
        {
            var passworPolicies = await _configurationService.GetCustomPasswords();
            model.CustomPasswords = passworPolicies;
            return View( model );
        }
    }

    // Post
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.CustomPassword" )]
    public async Task<IActionResult> RemoveDomainPasswordPolicy( int id )
    {
        // Deletes by id without writing an audit entry, then returns to the blank policy form.
        await _configurationService.DeleteCustomPassword( id );
        return RedirectToAction( nameof( DomainPasswordPolicy ) );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> EditAccount( int id )
    {
        // Fetches the stored account and copies it into the shared edit model. An unknown id makes
        // account null, and the mapping below throws.
        var account = await _configurationService.GetAwsAccount( id );

        // Unlike AddAccount's GET, this fills in MasterAccount. The COVersions literal must stay
        // in step with the list built in AddAccount.
        var model = new EditAccountViewModel()
        {
            Id = id,
            AccountId = account.AccountId,
            ADIntegrated = account.ADIntegrated,
            AliasName = account.AliasName,
            AppStream = account.AppStream,
            AppStreamGrpContext = account.AppStreamSettings,
            AppStreamSettings = account.AppStreamSettings,
            AppStreamBucket = account.AppStreamBucket,
            CostBucket = account.CostBucket,
            CostOptimizer = account.CostOptimizer,
            COVersion = account.COVersion,
            DefaultRegion = account.DefaultRegion,
            DryRun = account.DryRun,
            LogGroup = account.LogGroup,
            MasterAccount = account.MasterAccount,
            RoleToAssume = account.RoleToAssum,
            WorkSpaces = account.WorkSpaces,
            COVersions = new List<string>() { "2.9.x", "2.8.x", "2.7.x", "2.6.x", "2.5", "2.4", "2.3" }
        };
        // The partial name defaults to the action name, EditAccount, which is the same view the
        // add form names explicitly.
        return PartialView( model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task EditAccount( EditAccountViewModel model )
    {
        // Loads the stored record and overwrites the editable fields. MasterAccount is not among
        // them, so it keeps its stored value whatever the form posts.
        var account = await _configurationService.GetAwsAccount( model.Id );
        account.AccountId = model.AccountId;
        account.ADIntegrated = model.ADIntegrated;
        account.AliasName = model.AliasName;
        account.AppStream = model.AppStream;
        account.AppStreamGrpContext = model.AppStreamSettings;
        account.AppStreamSettings = model.AppStreamSettings;
        account.CostBucket = model.CostBucket;
        account.CostOptimizer = model.CostOptimizer;
        account.COVersion = model.COVersion;
        account.DefaultRegion = model.DefaultRegion;
        account.DryRun = model.DryRun;
        account.LogGroup = model.LogGroup;
        account.RoleToAssum = model.RoleToAssume;
        account.WorkSpaces = model.WorkSpaces;
        account.AppStreamBucket = model.AppStreamBucket;
        await _configurationService.UpdateAwsAccount( account );
        // Here the log follows the update, so a failed save leaves no entry. The add path logs
        // first.
        _loggingService.CreateLog( "Edit Account", $"Edit Account ({account.AccountId})", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> EditDomain( int id )
    {
        // Each lookup feeds the next: the domain record gives the directory id, the directory
        // gives its owning AWS account, and the OU lookup needs both. A missing domain or
        // directory throws on the next property access.
        var domain = await _configurationService.GetDirectoryAccount( id );
        var directory = await _resourcesService.GetDirectory( domain.DirectoryId );
        var account = await _resourcesService.GetAWSAccount( directory.AccountId );
        var customSettings = await _configurationService.GetCustomSettings();
        // The first item of the returned tuple is the OU used below. Its boolean is ignored.
        var domainOus = await _configurationService.GetComputerOuFromAWS( directory, account );

        // The stored decrypted password is placed in the model for the form. UseCustomKMSKey
        // mirrors the global custom KMS setting read from custom settings.
        var model = new EditDomainViewModel()
        {
            Id = id,
            DirectoryId = domain.DirectoryId,
            NetBios = domain.NetBios,
            Domain = domain.Domain,
            DefaultOu = domain.DefaultOu,
            WSDirectoryOu = domainOus.Item1,
            Account = domain.Account,
            Password = domain.PasswordDecrypted,
            ADIntegrated = domain.ADIntegrated,
            KMSKey = domain.KMSKey,
            UseCustomKMSKey = customSettings.CustomKMSKey        
        };

        //Set default OU
        if( string.IsNullOrEmpty( model.DefaultOu ) )
        {
            // A stored record with an empty DefaultOu starts the form from the directory's own OU
            // as read from AWS.
            model.DefaultOu = model.WSDirectoryOu;
        }

        // Get selected directory
        var directories = await _resourcesService.GetDirectories();
        var directoryAccounts = await _configurationService.GetDirectoryAccounts();

        // Filter list down to selected directory
        directories = directories.Where( x => x.DirectoryId == domain.DirectoryId ).ToList();
        // The filtered list holds only the directory this record already uses, so that is the
        // single directory offered by the edit form.
        model.Directories = directories;

        // KMS keys are fetched only when custom keys are enabled, using the directory's account
        // and region. Otherwise Keys keeps its default.
        if( customSettings.CustomKMSKey )
        {
            model.Keys = await _activeDirectoryService.GetKMSKeys( directory.AccountId, directory.DirectoryRegion );
        }

        return PartialView( model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task EditDomain( EditDomainViewModel model )
    {
        // Fetch, modify and update of the stored record. An empty posted password keeps the stored
        // one, so leaving the field blank does not wipe it. Every other field, KMSKey included, is
        // written as posted. The response is an empty 200, and exceptions propagate.
        var domain = await _configurationService.GetDirectoryAccount( model.Id );
        domain.DirectoryId = model.DirectoryId;
        domain.NetBios = model.NetBios;
        domain.Domain = model.Domain;
        domain.DefaultOu = model.DefaultOu;
        domain.Account = model.Account;
        if( !string.IsNullOrEmpty( model.Password ) )
        {
            domain.PasswordDecrypted = model.Password;
        }
        domain.ADIntegrated = model.ADIntegrated;
        domain.KMSKey = model.KMSKey;
        await _configurationService.UpdateDirectoryAccount( domain );
        _loggingService.CreateLog( "Edit Domain", $"Edit Domain ({domain.DirectoryId})", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.ApProfiles|Permissions.Configuration.ApProfilesReadonly" )]
    public async Task<IActionResult> EditProfile( int id )
    {
        // This GET only reads, which is why it also admits the read-only policy. Saving goes
        // through SaveProfile, which requires the full ApProfiles policy.
        var configuration = await _configurationService.GetConfiguration();
        // An unknown id leaves profile null, and the Bundles lookup below throws a
        // NullReferenceException.
        var profile = await _configurationService.GetAutoProvisionProfile( id );

        // Unlike AddProfile, bundles are filtered by the profile's own account and region, and
        // tags and tag names are loaded. SelectedDirectoryIds carries the directory links used
        // when the profile spans several directories.
        var model = new EditProfileViewModel()
        {
            Profile = profile,
            Accounts = await _amazonCoreService.GetAccounts(),
            Directories = await _resourcesService.GetDirectories(),
            Regions = await _resourcesService.GetRegions(),
            Bundles = await _resourcesService.GetFilteredBundles( profile.AccountId, profile.Region ),
            Modes = new List<RunningMode>() { RunningMode.ALWAYS_ON, RunningMode.AUTO_STOP },
            Tags = await _configurationService.GetAutoProvisionTags( id ),
            TagNames = await _configurationService.GetTagNames(),
            AutoDelete = configuration.AutoDelete,
            EntraEnabled = configuration.EntraEnabled,
            SelectedDirectoryIds = await _configurationService.GetAutoProvisionDirectories( id ),

        };
        return PartialView( model );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.FixedTags" )]
    public async Task<IActionResult> FixedTags( FixedTagsViewModel model )
    {
        // The model is bound from the query string, so CurrentTag arrives from links such as the
        // redirect in RemoveTagValue. The tag names are reloaded on every request.
        model.TagNames = await _configurationService.GetTagNames();

        if( model.CurrentTag != null )
        {
            // Values are listed only for the selected tag name. Without a CurrentTag, TagValues
            // stays as it was bound.
            model.TagValues = await _configurationService.GetTagValues( (int)model.CurrentTag );
        }

        return View( model );
    }

    // Get
    [Authorize( Policy = "Permissions.Resources.Bundles" )]
    public async Task<IActionResult> GetBundles( string account, string region )
    {
        // Reuses EditProfileViewModel only to carry a bundle list for the given account and region
        // into this action's partial, with every other property left unset. This action is guarded
        // by the Resources.Bundles policy, not by a configuration policy.
        var model = new EditProfileViewModel()
        {
            Bundles = await _resourcesService.GetFilteredBundles( account, region ),
        };
        return PartialView( model );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> GetTagValue( int id )
    {
        // Loads the tag name and its values for the partial. Both calls use the same TagName id.
        var tagName = await _configurationService.GetTagName( id );

        var model = new GetTagValueViewModel()
        {
            TagName = tagName,
            TagValues = await _configurationService.GetTagValues( id ),
        };
        return PartialView( model );
    }

    // Delete
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task RemoveAccount( int id )
    {
        // Removes by id without writing an audit entry. The empty 200 response is the only result
        // the caller receives.
        await _configurationService.RemoveAwsAccount( id );
    }

    // Delete
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task RemoveDomain( int id )
    {
        // Same shape as RemoveAccount, acting on directory accounts.
        await _configurationService.RemoveDirectoryAccount( id );
    }

    // Delete
    [Authorize( Policy = "Permissions.Configuration.ApProfiles" )]
    public async Task RemoveProfileTag( int id )
    {
        await _configurationService.RemoveProfileTag( id );
    }

    // Delete
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> RemoveTagName( int id )
    {
        // Redirects to FixedTags with no selection, since the removed name can no longer be the
        // current tag.
        await _configurationService.RemoveTagName( id );
        return RedirectToAction( nameof( FixedTags ) );
    }

    // Delete
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> RemoveTagValue( int id, int currentTagId )
    {
        await _configurationService.RemoveTagValue( id );
        // Passing currentTag keeps the same tag name selected, so its remaining values are listed
        // again.
        return RedirectToAction( nameof( FixedTags ), new { currentTag = currentTagId } );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesActiveDirectory( SettingsViewModel model )
    {
        // The stored configuration is changed in place and then saved. The snapshot taken first is
        // what lets the log compare the values before and after.
        var configuration = await _configurationService.GetConfiguration();


        // The tuple copies the current values before any assignment. C# infers the element names
        // from the member names, so original.Forest and the rest can be read back by name. Strings
        // are immutable, so later reassignments on configuration cannot alter these copies.
        var original = (
                configuration.Forest,
                configuration.DisableDeleteComputerObject,
                configuration.DisableLDAPs,
                configuration.ForestAccount,
                configuration.PreferredDomain,
                configuration.ForestGroupOu,
                configuration.EnableAdGroupSync,
                configuration.ForestPasswordDecrypted,
                configuration.ADUser,
                configuration.NetBiosName,
                configuration.FQDN,
                configuration.DefaultUserOU,
                configuration.ADPwdDecrypted,
                configuration.UpdateComputerDescription
            );


        // Determine whether to policy tabs
        if( configuration.Forest != model.ActiveDirectory.Forest )
        {
            // When the Forest switch itself changes, only that flag is saved and every other
            // posted AD field is ignored. Stored false and posted true with a forest account
            // filled in leaves ForestAccount unchanged until a later save where Forest already
            // matches.
            configuration.Forest = model.ActiveDirectory.Forest;
        }
        else
        {
            // With the mode unchanged, the two shared flags are written, then only the fields of
            // the active mode: forest settings when Forest is true, single-domain settings
            // otherwise.
            configuration.DisableDeleteComputerObject = model.ActiveDirectory.DisableDeleteComputerObject;
            configuration.DisableLDAPs = model.ActiveDirectory.DisableLDAPs;

            if( model.ActiveDirectory.Forest )
            {
                configuration.ForestAccount = model.ActiveDirectory.ForestAccount;
                configuration.PreferredDomain = model.ActiveDirectory.PreferredDomain;
                configuration.ForestGroupOu = model.ActiveDirectory.ForestGroupOu;
                configuration.EnableAdGroupSync = model.ActiveDirectory.EnableAdGroupSync;

                // A blank forest password keeps the stored value. Only non-empty input replaces
                // it.
                if( !string.IsNullOrEmpty( model.ActiveDirectory.ForestPasswordDecrypted ) )
                {
                    configuration.ForestPasswordDecrypted = model.ActiveDirectory.ForestPasswordDecrypted;
                }
            }
            else
            {
                configuration.ADUser = model.ActiveDirectory.ADUser;
                configuration.NetBiosName = model.ActiveDirectory.NetBiosName;
                configuration.FQDN = model.ActiveDirectory.FQDN;
                configuration.DefaultUserOU = model.ActiveDirectory.DefaultUserOU;

                // Only save if entered
                if( !string.IsNullOrEmpty( model.ActiveDirectory.ADPwdDecrypted ) )
                {
                    configuration.ADPwdDecrypted = model.ActiveDirectory.ADPwdDecrypted;
                }
            }
        }
        // Written on every save, outside the Forest branches, so it changes even on the save where
        // the Forest switch flips.
        configuration.UpdateComputerDescription = model.ActiveDirectory.UpdateComputerDescription;

      
        // Saved before the diff is built. If UpdateConfiguration throws, no change log is written.
        await _configurationService.UpdateConfiguration( configuration );

        var changes = new List<string>();

        AddChange( changes, nameof( configuration.Forest ), original.Forest, configuration.Forest );
        AddChange( changes, nameof( configuration.DisableDeleteComputerObject ), original.DisableDeleteComputerObject, configuration.DisableDeleteComputerObject );
        AddChange( changes, nameof( configuration.DisableLDAPs ), original.DisableLDAPs, configuration.DisableLDAPs );
        AddChange( changes, nameof( configuration.ForestAccount ), original.ForestAccount, configuration.ForestAccount );
        AddChange( changes, nameof( configuration.PreferredDomain ), original.PreferredDomain, configuration.PreferredDomain );
        AddChange( changes, nameof( configuration.ForestGroupOu ), original.ForestGroupOu, configuration.ForestGroupOu );
        AddChange( changes, nameof( configuration.EnableAdGroupSync ), original.EnableAdGroupSync, configuration.EnableAdGroupSync );
        // The last argument marks a secret, so passwords appear in the log only as '[updated]',
        // never with their values.
        AddChange( changes, nameof( configuration.ForestPasswordDecrypted ), original.ForestPasswordDecrypted, configuration.ForestPasswordDecrypted, true );
        AddChange( changes, nameof( configuration.ADUser ), original.ADUser, configuration.ADUser );
        AddChange( changes, nameof( configuration.NetBiosName ), original.NetBiosName, configuration.NetBiosName );
        AddChange( changes, nameof( configuration.FQDN ), original.FQDN, configuration.FQDN );
        AddChange( changes, nameof( configuration.DefaultUserOU ), original.DefaultUserOU, configuration.DefaultUserOU );
        AddChange( changes, nameof( configuration.ADPwdDecrypted ), original.ADPwdDecrypted, configuration.ADPwdDecrypted, true );
        AddChange( changes, nameof( configuration.UpdateComputerDescription ), original.UpdateComputerDescription, configuration.UpdateComputerDescription );

        // Nothing is logged when every compared value is unchanged, so resubmitting an identical
        // form leaves no entry.
        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes ActiveDirectory", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesApps( SettingsViewModel model )
    {
        // All eight application fields are overwritten from the posted Apps section with no
        // conditional branches, then diffed in the same order.
        var configuration = await _configurationService.GetConfiguration();

        var original = (
            configuration.Applications,
            configuration.AppGroup,
            configuration.CloudPaging,
            configuration.NumecentAccount,
            configuration.DynamicApps,
            configuration.DynAppPath,
            configuration.AppStreamAppGroup,
            configuration.AppStreamGrpContext
        );

        configuration.Applications = model.Apps.Applications;
        configuration.AppGroup = model.Apps.AppGroup;
        configuration.CloudPaging = model.Apps.CloudPaging;
        configuration.NumecentAccount = model.Apps.NumecentAccount;
        configuration.DynamicApps = model.Apps.DynamicApps;
        configuration.DynAppPath = model.Apps.DynAppPath;
        configuration.AppStreamAppGroup = model.Apps.AppStreamAppGroup;
        configuration.AppStreamGrpContext = model.Apps.AppStreamGrpContext;
        await _configurationService.UpdateConfiguration( configuration );

        var changes = new List<string>();
        AddChange( changes, nameof( configuration.Applications ), original.Applications, configuration.Applications );
        AddChange( changes, nameof( configuration.AppGroup ), original.AppGroup, configuration.AppGroup );
        AddChange( changes, nameof( configuration.CloudPaging ), original.CloudPaging, configuration.CloudPaging );
        AddChange( changes, nameof( configuration.NumecentAccount ), original.NumecentAccount, configuration.NumecentAccount );
        AddChange( changes, nameof( configuration.DynamicApps ), original.DynamicApps, configuration.DynamicApps );
        AddChange( changes, nameof( configuration.DynAppPath ), original.DynAppPath, configuration.DynAppPath );
        AddChange( changes, nameof( configuration.AppStreamAppGroup ), original.AppStreamAppGroup, configuration.AppStreamAppGroup );
        AddChange( changes, nameof( configuration.AppStreamGrpContext ), original.AppStreamGrpContext, configuration.AppStreamGrpContext );

        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes Apps", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesAutoChangeComputeType( SettingsViewModel model )
    {
        var configuration = await _configurationService.GetConfiguration();


        var original = (
            configuration.AutoChange,
            configuration.LPU,
            configuration.HPU,
            configuration.LMU,
            configuration.HMU
        );
        configuration.AutoChange = model.AutoChangeComputeType.AutoChange;
        configuration.LPU = model.AutoChangeComputeType.LPU;
        configuration.HPU = model.AutoChangeComputeType.HPU;
        configuration.LMU = model.AutoChangeComputeType.LMU;
        configuration.HMU = model.AutoChangeComputeType.HMU;
        // UpdateConfiguration completes before UpdateHangFireScheduling is awaited. The scheduler
        // call receives DisableScheduler, which this action does not modify, read from the
        // configuration just saved.
        await _configurationService.UpdateConfiguration( configuration );

        // Update hangfire schedule
        await _taskService.UpdateHangFireScheduling( configuration.DisableScheduler );

        var changes = new List<string>();
        AddChange( changes, nameof( configuration.AutoChange ), original.AutoChange, configuration.AutoChange );
        AddChange( changes, nameof( configuration.LPU ), original.LPU, configuration.LPU );
        AddChange( changes, nameof( configuration.HPU ), original.HPU, configuration.HPU );
        AddChange( changes, nameof( configuration.LMU ), original.LMU, configuration.LMU );
        AddChange( changes, nameof( configuration.HMU ), original.HMU, configuration.HMU );

        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes AutoChangeComputeType", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesAws( SettingsViewModel model, CancellationToken cancellationToken = default( CancellationToken ) )
    {
        // Works on both the portal configuration and the custom settings record, because the
        // custom KMS key switch lives in the latter. Both records are saved even when only one of
        // them changed.
        var configuration = await _configurationService.GetConfiguration();
        var customSettings = await _configurationService.GetCustomSettings();

        // Captured before any assignment, so the bundle-refresh decision below compares against
        // the stored setting.
        var currentBundleSetting = configuration.AwsBundles;

        var originalConfiguration = (
            configuration.MultiAccount,
            configuration.AccountId,
            configuration.Region,
            configuration.AwsBundles,
            configuration.TagNames,
            configuration.DiscountPercent,
            configuration.AppStream,
            configuration.AppStreamBucket,
            configuration.AppStreamSettings
        );

        // A one-property anonymous object is enough, because CustomKMSKey is the only
        // custom-settings field this action diffs.
        var originalCustomSettings = new
        {
            customSettings.CustomKMSKey
        };


        // Same pattern as the Forest switch. When MultiAccount changes, only that flag is taken,
        // and the rest of the AWS section waits for a later save.
        if( configuration.MultiAccount != model.Aws.MultiAccount )
        {
            configuration.MultiAccount = model.Aws.MultiAccount;
        }
        else
        {
            configuration.Region = model.Aws.Region;
            configuration.AwsBundles = model.Aws.AwsBundles;
            configuration.TagNames = model.Aws.FixedValues;
            customSettings.CustomKMSKey = model.Aws.CustomKMSKey;
            configuration.DiscountPercent = model.Aws.DiscountPercent;
            configuration.AppStream = model.Aws.AppStream;
            configuration.AppStreamBucket = model.Aws.AppStreamBucket;
            configuration.AppStreamSettings = model.Aws.AppStreamSettings;
        }
        // The configuration is saved before the custom settings. A failure in the first call
        // leaves the second record unsaved.
        await _configurationService.UpdateConfiguration( configuration );
        await _configurationService.UpdateCustomSettings( customSettings );

        // Update Bundles if setting changed
        if( currentBundleSetting != model.Aws.AwsBundles )
        {
            // The refresh runs when the posted AwsBundles differs from the value held before this
            // save. It receives the request's cancellation token, which MVC binds to the
            // aborted-request signal, so a closed request can cancel the update.
            await _amazonServiceFactory.AmazonWorkspaceUpdateService.UpdateAwsBundles( cancellationToken );
        }

        var changes = new List<string>();

        AddChange( changes, nameof( configuration.MultiAccount ), originalConfiguration.MultiAccount, configuration.MultiAccount );
        AddChange( changes, nameof( configuration.Region ), originalConfiguration.Region, configuration.Region );
        AddChange( changes, nameof( configuration.AwsBundles ), originalConfiguration.AwsBundles, configuration.AwsBundles );
        AddChange( changes, nameof( configuration.TagNames ), originalConfiguration.TagNames, configuration.TagNames );
        AddChange( changes, nameof( customSettings.CustomKMSKey ), originalCustomSettings.CustomKMSKey, customSettings.CustomKMSKey );
        AddChange( changes, nameof( configuration.DiscountPercent ), originalConfiguration.DiscountPercent, configuration.DiscountPercent );
        AddChange( changes, nameof( configuration.AppStream ), originalConfiguration.AppStream, configuration.AppStream );
        AddChange( changes, nameof( configuration.AppStreamBucket ), originalConfiguration.AppStreamBucket, configuration.AppStreamBucket );
        AddChange( changes, nameof( configuration.AppStreamSettings ), originalConfiguration.AppStreamSettings, configuration.AppStreamSettings );

        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes Aws", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesEnterprise( SettingsViewModel model )
    {
        // Maps the Portal section onto the configuration and custom settings. Most fields are
        // copied without conditions, and two secrets follow a keep-unless-posted rule.
        var configuration = await _configurationService.GetConfiguration();
        var customSettings = await _configurationService.GetCustomSettings();

        var originalConfiguration = (
            configuration.DisableSelfService,
            configuration.OIDCAuthentication,
            configuration.ClientId,
            configuration.ClientSecret,
            configuration.Authority,
            configuration.LoginButtonName,
            configuration.DisableLogin,
            configuration.SessionTimeout,
            configuration.GlobalEncryptedCookies,
            configuration.PortalURL,
            configuration.UserChangePassword,
            configuration.UserRestore,
            configuration.UserMigrate,
            configuration.UserRebuild,
            configuration.DisableScheduler,
            configuration.ActivityReporting,
            configuration.ReportEmail,
            configuration.UseSystemProxy,
            configuration.ProxyAddress,
            configuration.RetentionDays,
            configuration.BufferActivityQueue,
            configuration.BufferStatQueue,
            configuration.EntraEnabled,
            configuration.IntuneEnabled,
            configuration.EntraTenantId,
            configuration.EntraClientId,
            configuration.EntraSecret,
            configuration.LogRemovalDays,
            configuration.GeoLocationEnabled
        );
        // The custom-settings snapshot is kept apart from the configuration one because the two
        // are separate records, saved by separate calls.
        var originalCustomSettings = (
            customSettings.EnableLitigationHold,
            customSettings.EnableLitigationHoldDailyCheck,
            customSettings.LitigationHoldSecret,
            customSettings.ShowAuditLog,
            customSettings.EventsToDisplay,
            customSettings.RdsDatabaseName
        );


        configuration.DisableSelfService = model.Portal.DisableSelfService;
        configuration.OIDCAuthentication = model.Portal.OIDCAuthentication;
        configuration.ClientId = model.Portal.ClientId;
        // ClientSecret is replaced only when the post carries a non-null value that differs from
        // the stored one. A null keeps the stored secret, while an empty string still overwrites
        // it.
        if( model.Portal.ClientSecret != null && configuration.ClientSecret != model.Portal.ClientSecret )
            configuration.ClientSecret = model.Portal.ClientSecret;
        configuration.Authority = model.Portal.Authority;
        configuration.LoginButtonName = model.Portal.LoginButtonName;
        configuration.DisableLogin = model.Portal.DisableLogin;
        configuration.SessionTimeout = model.Portal.SessionTimeout;
        configuration.GlobalEncryptedCookies = model.Portal.GlobalEncryptedCookies;
        configuration.PortalURL = model.Portal.PortalURL;
        configuration.UserChangePassword = model.Portal.UserChangePassword;
        configuration.UserRestore = model.Portal.UserRestore;
        configuration.UserMigrate = model.Portal.UserMigrate;
        configuration.UserRebuild = model.Portal.UserRebuild;
        configuration.DisableScheduler = model.Portal.DisableScheduler;
        configuration.ActivityReporting = model.Portal.ActivityReporting;
        configuration.ReportEmail = model.Portal.ReportEmail;
        configuration.UseSystemProxy = model.Portal.UseSystemProxy;
        configuration.ProxyAddress = model.Portal.ProxyAddress;
        configuration.RetentionDays = model.Portal.RetentionDays;
        configuration.BufferActivityQueue = model.Portal.BufferActivityQueue;
        configuration.BufferStatQueue = model.Portal.BufferStatQueue;
        configuration.EntraEnabled = model.Portal.EntraEnabled;
        configuration.IntuneEnabled = model.Portal.IntuneEnabled;
        configuration.EntraTenantId = model.Portal.EntraTenantId;
        configuration.EntraClientId = model.Portal.EntraClientId;
        // EntraSecret follows the same keep-unless-posted rule as ClientSecret.
        // LitigationHoldSecret below has no such guard and is written as posted.
        if( model.Portal.EntraSecret != null && configuration.EntraSecret != model.Portal.EntraSecret )
            configuration.EntraSecret = model.Portal.EntraSecret;
        configuration.LogRemovalDays = model.Portal.LogRemovalDays;
        configuration.GeoLocationEnabled = model.Portal.GeoLocationEnabled;

        customSettings.EnableLitigationHold = model.Portal.EnableLitigationHold;
        customSettings.EnableLitigationHoldDailyCheck = model.Portal.EnableLitigationHoldDailyCheck;
        customSettings.LitigationHoldSecret = model.Portal.LitigationHoldSecret;
        customSettings.ShowAuditLog = model.Portal.ShowAuditLog;
        customSettings.EventsToDisplay = model.Portal.EventsToDisplay;
        customSettings.RdsDatabaseName = model.Portal.RdsDatabaseName;
        customSettings.SendDiagnostics = model.Portal.SendDiagnostics;
        // The configuration is saved first, then the custom settings. The change log is built only
        // after both calls succeed.
        await _configurationService.UpdateConfiguration( configuration );
        await _configurationService.UpdateCustomSettings( customSettings );

        var changes = new List<string>();

        AddChange( changes, nameof( configuration.DisableSelfService ), originalConfiguration.DisableSelfService, configuration.DisableSelfService );
        AddChange( changes, nameof( configuration.OIDCAuthentication ), originalConfiguration.OIDCAuthentication, configuration.OIDCAuthentication );
        AddChange( changes, nameof( configuration.ClientId ), originalConfiguration.ClientId, configuration.ClientId );
        // ClientSecret, EntraSecret and LitigationHoldSecret are flagged as secrets, so only
        // '[updated]' reaches the log for them.
        AddChange( changes, nameof( configuration.ClientSecret ), originalConfiguration.ClientSecret, configuration.ClientSecret, true );
        AddChange( changes, nameof( configuration.Authority ), originalConfiguration.Authority, configuration.Authority );
        AddChange( changes, nameof( configuration.LoginButtonName ), originalConfiguration.LoginButtonName, configuration.LoginButtonName );
        AddChange( changes, nameof( configuration.DisableLogin ), originalConfiguration.DisableLogin, configuration.DisableLogin );
        AddChange( changes, nameof( configuration.SessionTimeout ), originalConfiguration.SessionTimeout, configuration.SessionTimeout );
        AddChange( changes, nameof( configuration.GlobalEncryptedCookies ), originalConfiguration.GlobalEncryptedCookies, configuration.GlobalEncryptedCookies );
        AddChange( changes, nameof( configuration.PortalURL ), originalConfiguration.PortalURL, configuration.PortalURL );
        AddChange( changes, nameof( configuration.UserChangePassword ), originalConfiguration.UserChangePassword, configuration.UserChangePassword );
        AddChange( changes, nameof( configuration.UserRestore ), originalConfiguration.UserRestore, configuration.UserRestore );
        AddChange( changes, nameof( configuration.UserMigrate ), originalConfiguration.UserMigrate, configuration.UserMigrate );
        AddChange( changes, nameof( configuration.UserRebuild ), originalConfiguration.UserRebuild, configuration.UserRebuild );
        AddChange( changes, nameof( configuration.DisableScheduler ), originalConfiguration.DisableScheduler, configuration.DisableScheduler );
        AddChange( changes, nameof( configuration.ActivityReporting ), originalConfiguration.ActivityReporting, configuration.ActivityReporting );
        AddChange( changes, nameof( configuration.ReportEmail ), originalConfiguration.ReportEmail, configuration.ReportEmail );
        AddChange( changes, nameof( configuration.UseSystemProxy ), originalConfiguration.UseSystemProxy, configuration.UseSystemProxy );
        AddChange( changes, nameof( configuration.ProxyAddress ), originalConfiguration.ProxyAddress, configuration.ProxyAddress );
        AddChange( changes, nameof( configuration.RetentionDays ), originalConfiguration.RetentionDays, configuration.RetentionDays );
        AddChange( changes, nameof( configuration.BufferActivityQueue ), originalConfiguration.BufferActivityQueue, configuration.BufferActivityQueue );
        AddChange( changes, nameof( configuration.BufferStatQueue ), originalConfiguration.BufferStatQueue, configuration.BufferStatQueue );
        AddChange( changes, nameof( configuration.EntraEnabled ), originalConfiguration.EntraEnabled, configuration.EntraEnabled );
        AddChange( changes, nameof( configuration.IntuneEnabled ), originalConfiguration.IntuneEnabled, configuration.IntuneEnabled );
        AddChange( changes, nameof( configuration.EntraTenantId ), originalConfiguration.EntraTenantId, configuration.EntraTenantId );
        AddChange( changes, nameof( configuration.EntraClientId ), originalConfiguration.EntraClientId, configuration.EntraClientId );
        AddChange( changes, nameof( configuration.EntraSecret ), originalConfiguration.EntraSecret, configuration.EntraSecret, true );
        AddChange( changes, nameof( configuration.LogRemovalDays ), originalConfiguration.LogRemovalDays, configuration.LogRemovalDays );
        AddChange( changes, nameof( configuration.GeoLocationEnabled ), originalConfiguration.GeoLocationEnabled, configuration.GeoLocationEnabled );
        AddChange( changes, nameof( customSettings.EnableLitigationHold ), originalCustomSettings.EnableLitigationHold, customSettings.EnableLitigationHold );
        AddChange( changes, nameof( customSettings.EnableLitigationHoldDailyCheck ), originalCustomSettings.EnableLitigationHoldDailyCheck, customSettings.EnableLitigationHoldDailyCheck );
        AddChange( changes, nameof( customSettings.LitigationHoldSecret ), originalCustomSettings.LitigationHoldSecret, customSettings.LitigationHoldSecret, true );
        AddChange( changes, nameof( customSettings.ShowAuditLog ), originalCustomSettings.ShowAuditLog, customSettings.ShowAuditLog );
        AddChange( changes, nameof( customSettings.EventsToDisplay ), originalCustomSettings.EventsToDisplay, customSettings.EventsToDisplay );
        AddChange( changes, nameof( customSettings.RdsDatabaseName ), originalCustomSettings.RdsDatabaseName, customSettings.RdsDatabaseName );

        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes Enterprise", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesRemoteService( SettingsViewModel model )
    {
        var configuration = await _configurationService.GetConfiguration();

        var original = (
            configuration.RemoteUser,
            configuration.RDP,
            configuration.DameWare,
            configuration.MSRA,
            configuration.RemotePwdDecrypted
        );

        // RemoteService uses Rdp and RemotePassword where the configuration uses RDP and
        // RemotePwdDecrypted. SetRemoteServiceAccountViewModel maps the same pairs the other way.
        configuration.RemoteUser = model.RemoteService.RemoteUser;
        configuration.RDP = model.RemoteService.Rdp;
        configuration.DameWare = model.RemoteService.DameWare;
        configuration.MSRA = model.RemoteService.MSRA;
        // only save if entered
        if( !string.IsNullOrEmpty( model.RemoteService.RemotePassword ) )
        {
            // Only a non-empty password replaces the stored one. A blank field keeps the current
            // credential.
            configuration.RemotePwdDecrypted = model.RemoteService.RemotePassword;
        }
        await _configurationService.UpdateConfiguration( configuration );
        var changes = new List<string>();
        AddChange( changes, nameof( configuration.RemoteUser ), original.RemoteUser, configuration.RemoteUser );
        AddChange( changes, nameof( configuration.RDP ), original.RDP, configuration.RDP );
        AddChange( changes, nameof( configuration.DameWare ), original.DameWare, configuration.DameWare );
        AddChange( changes, nameof( configuration.MSRA ), original.MSRA, configuration.MSRA );
        AddChange( changes, nameof( configuration.RemotePwdDecrypted ), original.RemotePwdDecrypted, configuration.RemotePwdDecrypted, true );
        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes Remote Service", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesSmtp( SettingsViewModel model )
    {
        // Splits the SMTP section between the configuration and the custom settings record, and
        // saves both.
        var configuration = await _configurationService.GetConfiguration();
        var customSettings = await _configurationService.GetCustomSettings();

        var originalConfiguration = (
            configuration.SMTPServer,
            configuration.SMTPPort,
            configuration.SMTPTLS,
            configuration.SMTPUser,
            configuration.FromEmail,
            configuration.PEmails,
            configuration.AlternateEmail,
            configuration.SMTPPwdDecrypted
        );
        var originalCustomSettings = (
                customSettings.PasswordExpiryDays,
                customSettings.PasswordExpirySimulate,
                customSettings.GetAlterateEmailFromAD,
                customSettings.AlternateEmailAdAttribute,
                customSettings.UpdateFrequency,
                customSettings.EnableEmailReminders
            );

        configuration.SMTPServer = model.Smtp.SMTPServer;
        configuration.SMTPPort = model.Smtp.SMTPPort;
        configuration.SMTPTLS = model.Smtp.SMTPTLS;
        configuration.SMTPUser = model.Smtp.SMTPUser;
        configuration.FromEmail = model.Smtp.FromEmail;
        // The configuration field PEmails is fed from PasswordExpiryEmails. The names differ, and
        // SetSmtpViewModel maps the same pair back.
        configuration.PEmails = model.Smtp.PasswordExpiryEmails;
        configuration.AlternateEmail = model.Smtp.AlternateEmail;

        // only save if something is entered, on first setup fails
        if( !string.IsNullOrEmpty( model.Smtp.SMTPPassword ) )
        {
            configuration.SMTPPwdDecrypted = model.Smtp.SMTPPassword;
        }

        // These reminder and alternate-email settings live on custom settings, not on the portal
        // configuration.
        customSettings.PasswordExpiryDays = model.Smtp.PasswordExpiryDays;
        customSettings.GetAlterateEmailFromAD = model.Smtp.GetAlterateEmailFromAD;
        customSettings.AlternateEmailAdAttribute = model.Smtp.AlternateEmailAdAttribute;
        customSettings.UpdateFrequency = model.Smtp.UpdateFrequency;
        customSettings.EnableEmailReminders = model.Smtp.EnableEmailReminders;


        await _configurationService.UpdateConfiguration( configuration );
        await _configurationService.UpdateCustomSettings( customSettings );

        var changes = new List<string>();

        AddChange( changes, nameof( configuration.SMTPServer ), originalConfiguration.SMTPServer, configuration.SMTPServer );
        AddChange( changes, nameof( configuration.SMTPPort ), originalConfiguration.SMTPPort, configuration.SMTPPort );
        AddChange( changes, nameof( configuration.SMTPTLS ), originalConfiguration.SMTPTLS, configuration.SMTPTLS );
        AddChange( changes, nameof( configuration.SMTPUser ), originalConfiguration.SMTPUser, configuration.SMTPUser );
        AddChange( changes, nameof( configuration.FromEmail ), originalConfiguration.FromEmail, configuration.FromEmail );
        AddChange( changes, nameof( configuration.PEmails ), originalConfiguration.PEmails, configuration.PEmails );
        AddChange( changes, nameof( configuration.AlternateEmail ), originalConfiguration.AlternateEmail, configuration.AlternateEmail );
        AddChange( changes, nameof( configuration.SMTPPwdDecrypted ), originalConfiguration.SMTPPwdDecrypted, configuration.SMTPPwdDecrypted, true );
        AddChange( changes, nameof( customSettings.PasswordExpiryDays ), originalCustomSettings.PasswordExpiryDays, customSettings.PasswordExpiryDays );
        AddChange( changes, nameof( customSettings.PasswordExpirySimulate ), originalCustomSettings.PasswordExpirySimulate, customSettings.PasswordExpirySimulate );
        AddChange( changes, nameof( customSettings.GetAlterateEmailFromAD ), originalCustomSettings.GetAlterateEmailFromAD, customSettings.GetAlterateEmailFromAD );
        AddChange( changes, nameof( customSettings.AlternateEmailAdAttribute ), originalCustomSettings.AlternateEmailAdAttribute, customSettings.AlternateEmailAdAttribute );
        AddChange( changes, nameof( customSettings.UpdateFrequency ), originalCustomSettings.UpdateFrequency, customSettings.UpdateFrequency );
        AddChange( changes, nameof( customSettings.EnableEmailReminders ), originalCustomSettings.EnableEmailReminders, customSettings.EnableEmailReminders );

        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes Smtp", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesWorkSpaces( SettingsViewModel model )
    {
        // Covers the WorkSpaces tab: service, auto-provision, auto-delete and reboot fields on the
        // configuration, and display, threshold and detection options on custom settings.
        var configuration = await _configurationService.GetConfiguration();
        var customSettings = await _configurationService.GetCustomSettings();

        var originalConfiguration = (
            configuration.WorkSpaces,
            configuration.ServiceUpdateFrequency,
            configuration.AutoProvision,
            configuration.APFrequency,
            configuration.UnhealthyReboot,
            configuration.GlobalAST,
            configuration.ASTimeout,
            configuration.AutoDelete,
            configuration.AutoDeleteDays,
            configuration.AutoDeleteExcludeNotConnected,
            configuration.AutoDeleteSafetyDays,
            configuration.AutoDeleteAutoStop,
            configuration.Reboot,
            configuration.RebootTag
        );

        var originalCustomSettings = (
            customSettings.DisplayRealName,
            customSettings.DisplayUsername,
            customSettings.MMR,
            customSettings.TerminateStandby,
            customSettings.DisableEncryptByDefault,
            customSettings.VolumeAvailabilityThreshold,
            customSettings.AutoDeleteSimulate,
            customSettings.WorkspaceWeb,
            customSettings.TerminateNeverConnectedDays,
            customSettings.EnableAnomolyDetection,
            customSettings.LatencyFetchIntervalMinutes
        );

        configuration.WorkSpaces = model.Aws.WorkSpaces;
        configuration.ServiceUpdateFrequency = model.Aws.ServiceUpdateFrequency;
        configuration.AutoProvision = model.Aws.AutoProvision;
        configuration.APFrequency = model.Aws.APFrequency;
        configuration.UnhealthyReboot = model.Aws.UnhealthyReboot;
        configuration.GlobalAST = model.Aws.GlobalAST;
        configuration.ASTimeout = model.Aws.ASTimeout;

        // EXP16 15 Days Exception
        if( configuration.AutoDelete == false && model.Aws.AutoDelete == true )
            configuration.AutoDeleteEnabledDate = DateTime.Now;
        // The enabled date is stamped just above, and only on a change from false to true. That is
        // why the check reads the stored AutoDelete before this assignment overwrites it. Stored
        // false with posted true sets the date, stored true with posted true keeps the earlier
        // date, and switching it off leaves the date as it was.
        configuration.AutoDelete = model.Aws.AutoDelete;

        configuration.AutoDeleteDays = model.Aws.AutoDeleteDays;
        configuration.AutoDeleteExcludeNotConnected = model.Aws.AutoDeleteExcludeNotConnected;
        configuration.AutoDeleteSafetyDays = model.Aws.AutoDeleteSafetyDays;
        configuration.AutoDeleteAutoStop = model.Aws.AutoDeleteAutoStop;
        configuration.Reboot = model.Aws.Reboot;
        configuration.RebootTag = model.Aws.RebootTag;

        // These ten fields go to custom settings. The model's LatencyFetchFrequency feeds
        // LatencyFetchIntervalMinutes.
        customSettings.DisplayRealName = model.Aws.DisplayRealName;
        customSettings.DisplayUsername = model.Aws.DisplayUsername;
        customSettings.MMR = model.Aws.MMR;
        customSettings.TerminateStandby = model.Aws.TerminateStandby;
        customSettings.DisableEncryptByDefault = model.Aws.DisableEncryptByDefault;
        customSettings.VolumeAvailabilityThreshold = model.Aws.VolumeAvailabilityThreshold;
        customSettings.AutoDeleteSimulate = model.Aws.AutoDeleteSimulate;
        customSettings.TerminateNeverConnectedDays = model.Aws.TerminateNeverConnectedDays;
        customSettings.EnableAnomolyDetection = model.Aws.EnableAnomolyDetection;
        customSettings.LatencyFetchIntervalMinutes = model.Aws.LatencyFetchFrequency;

        await _configurationService.UpdateConfiguration( configuration );
        await _configurationService.UpdateCustomSettings( customSettings );

        var changes = new List<string>();

        AddChange( changes, nameof( configuration.WorkSpaces ), originalConfiguration.WorkSpaces, configuration.WorkSpaces );
        AddChange( changes, nameof( configuration.ServiceUpdateFrequency ), originalConfiguration.ServiceUpdateFrequency, configuration.ServiceUpdateFrequency );
        AddChange( changes, nameof( configuration.AutoProvision ), originalConfiguration.AutoProvision, configuration.AutoProvision );
        AddChange( changes, nameof( configuration.APFrequency ), originalConfiguration.APFrequency, configuration.APFrequency );
        AddChange( changes, nameof( configuration.UnhealthyReboot ), originalConfiguration.UnhealthyReboot, configuration.UnhealthyReboot );
        AddChange( changes, nameof( configuration.GlobalAST ), originalConfiguration.GlobalAST, configuration.GlobalAST );
        AddChange( changes, nameof( configuration.ASTimeout ), originalConfiguration.ASTimeout, configuration.ASTimeout );
        AddChange( changes, nameof( configuration.AutoDelete ), originalConfiguration.AutoDelete, configuration.AutoDelete );
        AddChange( changes, nameof( configuration.AutoDeleteDays ), originalConfiguration.AutoDeleteDays, configuration.AutoDeleteDays );
        AddChange( changes, nameof( configuration.AutoDeleteExcludeNotConnected ), originalConfiguration.AutoDeleteExcludeNotConnected, configuration.AutoDeleteExcludeNotConnected );
        AddChange( changes, nameof( configuration.AutoDeleteSafetyDays ), originalConfiguration.AutoDeleteSafetyDays, configuration.AutoDeleteSafetyDays );
        AddChange( changes, nameof( configuration.AutoDeleteAutoStop ), originalConfiguration.AutoDeleteAutoStop, configuration.AutoDeleteAutoStop );
        AddChange( changes, nameof( configuration.Reboot ), originalConfiguration.Reboot, configuration.Reboot );
        AddChange( changes, nameof( configuration.RebootTag ), originalConfiguration.RebootTag, configuration.RebootTag );

        AddChange( changes, nameof( customSettings.DisplayRealName ), originalCustomSettings.DisplayRealName, customSettings.DisplayRealName );
        AddChange( changes, nameof( customSettings.DisplayUsername ), originalCustomSettings.DisplayUsername, customSettings.DisplayUsername );
        AddChange( changes, nameof( customSettings.MMR ), originalCustomSettings.MMR, customSettings.MMR );
        AddChange( changes, nameof( customSettings.TerminateStandby ), originalCustomSettings.TerminateStandby, customSettings.TerminateStandby );
        AddChange( changes, nameof( customSettings.DisableEncryptByDefault ), originalCustomSettings.DisableEncryptByDefault, customSettings.DisableEncryptByDefault );
        AddChange( changes, nameof( customSettings.VolumeAvailabilityThreshold ), originalCustomSettings.VolumeAvailabilityThreshold, customSettings.VolumeAvailabilityThreshold );
        AddChange( changes, nameof( customSettings.AutoDeleteSimulate ), originalCustomSettings.AutoDeleteSimulate, customSettings.AutoDeleteSimulate );
        AddChange( changes, nameof( customSettings.WorkspaceWeb ), originalCustomSettings.WorkspaceWeb, customSettings.WorkspaceWeb );
        AddChange( changes, nameof( customSettings.TerminateNeverConnectedDays ), originalCustomSettings.TerminateNeverConnectedDays, customSettings.TerminateNeverConnectedDays );
        AddChange( changes, nameof( customSettings.EnableAnomolyDetection ), originalCustomSettings.EnableAnomolyDetection, customSettings.EnableAnomolyDetection );
        AddChange( changes, nameof( customSettings.LatencyFetchIntervalMinutes ), originalCustomSettings.LatencyFetchIntervalMinutes, customSettings.LatencyFetchIntervalMinutes );

        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes WorkSpaces", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesWorkSpacesWeb( SettingsViewModel model )
    {
        // The WorkSpaces Web, Pools and EC2 actions each save only their own custom-settings
        // fields, so posting one of these tabs does not touch the others or the portal
        // configuration.
        var customSettings = await _configurationService.GetCustomSettings();
        var originalCustomSettings = new
        {
            customSettings.WorkspaceWeb
        };


        customSettings.WorkspaceWeb = model.Aws.WorkSpacesWeb;

        await _configurationService.UpdateCustomSettings( customSettings );

        var changes = new List<string>();
        AddChange( changes, nameof( customSettings.WorkspaceWeb ), originalCustomSettings.WorkspaceWeb, customSettings.WorkspaceWeb );
        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes WorkSpacesWeb", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesWorkSpacesPools( SettingsViewModel model )
    {
        // The pools switch, the split-unused flag and the two volume thresholds are copied as
        // posted, then diffed.
        var customSettings = await _configurationService.GetCustomSettings();
        var originalCustomSettings = (
            customSettings.WorkspacesPools,
            customSettings.WorkSpacePoolsSplitUnused,
            customSettings.PoolsVolumeWarningThreshold,
            customSettings.PoolsVolumeDangerThreshold
        );
        customSettings.WorkspacesPools = model.Aws.WorkSpacesPools;
        customSettings.WorkSpacePoolsSplitUnused = model.Aws.WorkSpacePoolsSplitUnused;
        customSettings.PoolsVolumeWarningThreshold = model.Aws.PoolsVolumeWarningThreshold;
        customSettings.PoolsVolumeDangerThreshold = model.Aws.PoolsVolumeDangerThreshold;

        await _configurationService.UpdateCustomSettings( customSettings );

        var changes = new List<string>();
        AddChange( changes, nameof( customSettings.WorkspacesPools ), originalCustomSettings.WorkspacesPools, customSettings.WorkspacesPools );
        AddChange( changes, nameof( customSettings.WorkSpacePoolsSplitUnused ), originalCustomSettings.WorkSpacePoolsSplitUnused, customSettings.WorkSpacePoolsSplitUnused );
        AddChange( changes, nameof( customSettings.PoolsVolumeWarningThreshold ), originalCustomSettings.PoolsVolumeWarningThreshold, customSettings.PoolsVolumeWarningThreshold );
        AddChange( changes, nameof( customSettings.PoolsVolumeDangerThreshold ), originalCustomSettings.PoolsVolumeDangerThreshold, customSettings.PoolsVolumeDangerThreshold );
        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes WorkSpacesPools", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task SaveChangesWorkSpacesEc2( SettingsViewModel model )
    {
        // Same single-field flow as SaveChangesWorkSpacesWeb, for WorkspaceEc2.
        var customSettings = await _configurationService.GetCustomSettings();
        var originalCustomSettings = new
        {
            customSettings.WorkspaceEc2
        };


        customSettings.WorkspaceEc2 = model.Aws.WorkspaceEc2;

        await _configurationService.UpdateCustomSettings( customSettings );

        var changes = new List<string>();
        AddChange( changes, nameof( customSettings.WorkspaceEc2 ), originalCustomSettings.WorkspaceEc2, customSettings.WorkspaceEc2 );
        if( changes.Any() )
        {
            var logMessage = $"Changed fields: {string.Join( "; ", changes )}";
            _loggingService.CreateLog( "Save Changes WorkSpacesEc2", logMessage, null, null, User.Identity.Name );
        }
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.ApProfiles" )]
    public async Task<IActionResult> SaveProfile( EditProfileViewModel model )
    {
        // Validates the post, updates the stored profile or creates a new one, then records
        // directory links for multi-directory profiles. Any exception becomes a JSON error instead
        // of a 500.
        try
        {
            // Additional validation when auto delete enabled
            if( model.AutoDelete )
            {
                // Check safety days
                if( model.Profile.AutoDeleteSafetyDays == null )
                {
                    // The day checks apply only when the posted AutoDelete flag is set. SafetyDays
                    // 1 with DeleteDays null produce two errors, one 'at least 2' and one
                    // 'missing', reported together.
                    ModelState.AddModelError( "Error", "Safety Days are missing" );
                }
                else if( model.Profile.AutoDeleteSafetyDays < 2 )
                {
                    ModelState.AddModelError( "Error", "Safety Days must be at least 2 days" );
                }

                // Check auto delete days
                if( model.Profile.AutoDeleteDays == null )
                {
                    ModelState.AddModelError( "Error", "Auto Delete Days missing" );
                }
                else if( model.Profile.AutoDeleteDays < 2 )
                {
                    ModelState.AddModelError( "Error", "Auto Delete Days must be at least 2 days" );
                }
            }

            // Additional validation for multiple directory AP profile
            if( model.Profile.UseMultipleDirectories )
            {
                // Multi-directory profiles need a non-empty SelectedDirectoryIds. Single-directory
                // profiles need a non-blank DirectoryId instead, so only one of the two
                // requirements is checked for any post.
                if( model.SelectedDirectoryIds == null || !model.SelectedDirectoryIds.Any() )
                {
                    ModelState.AddModelError( "Error", "You must select at least one directory." );
                }
            }
            else if( string.IsNullOrWhiteSpace( model.Profile.DirectoryId ) )
            {
                ModelState.AddModelError( "Error", "Directory is required." );
            }

            // Return to client on validation error
            if( ModelState.Values.Any( v => v.Errors.Count > 0 ) )
            {
                // Errors from model binding count here too, because the check scans every
                // ModelState entry, not just the ones added above.
                return Json( new { success = false, errors = ModelStateErrors() } );
            }

            // A profile id with no stored row returns null here and sends control to the create
            // branch.
            var profile = await _configurationService.GetAutoProvisionProfile( (int)model.Profile.Id );

            if( profile != null )
            {
                // An update copies DirectoryId even for multi-directory profiles, whereas a create
                // sets it only for single-directory ones. UpdateTime is stamped again on each
                // save.
                profile.GroupName = model.Profile.GroupName;
                profile.AccountId = model.Profile.AccountId;
                profile.BundleId = model.Profile.BundleId;
                profile.Region = model.Profile.Region;
                profile.Mode = model.Profile.Mode;
                profile.DirectoryId = model.Profile.DirectoryId;
                profile.EncryptRoot = model.Profile.EncryptRoot;
                profile.EncryptUser = model.Profile.EncryptUser;
                profile.AutoDeleteSafetyDays = model.Profile.AutoDeleteSafetyDays;
                profile.AutoDeleteDays = model.Profile.AutoDeleteDays;
                profile.UseEntra = model.Profile.UseEntra;
                profile.TemporaryDays = model.Profile.TemporaryDays;
                profile.EmailNotificationDays = model.Profile.EmailNotificationDays;
                profile.ExtensionDays = model.Profile.ExtensionDays;
                profile.UpdateTime = DateTime.Now;
                profile.TerminateOnGroupRemoval = model.Profile.TerminateOnGroupRemoval;
                profile.UseMultipleDirectories = model.Profile.UseMultipleDirectories;
                profile.EnableProfile = model.Profile.EnableProfile;
                await _configurationService.UpdateAutoProvisionProfile( profile );
            }
            else
            {
                profile = new AutoProvision()
                {
                    GroupName = model.Profile.GroupName,
                    AccountId = model.Profile.AccountId,
                    BundleId = model.Profile.BundleId,
                    Region = model.Profile.Region,
                    Mode = model.Profile.Mode,
                    EncryptRoot = model.Profile.EncryptRoot,
                    EncryptUser = model.Profile.EncryptUser,
                    TerminateOnGroupRemoval = model.Profile.TerminateOnGroupRemoval,
                    AutoDeleteDays = model.Profile.AutoDeleteDays,
                    AutoDeleteSafetyDays = model.Profile.AutoDeleteSafetyDays,
                    TemporaryDays = model.Profile.TemporaryDays,
                    EmailNotificationDays = model.Profile.EmailNotificationDays,
                    ExtensionDays = model.Profile.ExtensionDays,
                    UpdateTime = DateTime.Now,
                    UseEntra = model.Profile.UseEntra,
                    UseMultipleDirectories = model.Profile.UseMultipleDirectories,
                    EnableProfile = model.Profile.EnableProfile
                };

                // A new multi-directory profile gets no DirectoryId. That null is what lets
                // AutoProvision's list skip its missing-directory check for such profiles.
                if( !model.Profile.UseMultipleDirectories )
                {
                    profile.DirectoryId = model.Profile.DirectoryId;
                }

                // The returned instance is kept because SetAutoProvisionDirectories below reads
                // profile.Id from it.
                profile = await _configurationService.AddAutoProvisionProfile( profile );
            }
            // The same 'modified' message is logged for both a create and an update.
            _loggingService.CreateLog( "AutoProvision Profile Updated", $"AutoProvision profile ({model.Profile.GroupName}) has been modified", null, null, User.Identity.Name );

            if( model.Profile.UseMultipleDirectories )
            {
                // Directory links are written only after the profile exists. Single-directory
                // saves skip this call, so this action leaves any stored links unchanged.
                await _configurationService.SetAutoProvisionDirectories( profile.Id, model.SelectedDirectoryIds );
            }
        }
        catch( Exception e )
        {
            ModelState.AddModelError( "", e.Message );
            return Json( new { success = false, errors = ModelStateErrors() } );
        }

        return Json( new { success = true } );
    }

    // Post
    [Authorize( Policy = "Permissions.Configuration.ApProfiles" )]
    public async Task SaveProfileTag( int id, int newKey, string newValue )
    {
        // newKey is a TagName id. The new tag row stores that name's text, not the id, so an
        // unknown id makes tagName null and reading Name throws.
        var tagName = await _configurationService.GetTagName( newKey );
        AutoProvisionTag tag = new AutoProvisionTag()
        {
            ProfileId = id,
            TagName = tagName.Name,
            TagValue = newValue
        };
        await _configurationService.AddProfileTag( tag );
        _loggingService.CreateLog( "Save Profile Tag", "Save Profile Tag", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> Settings()
    {
        // A missing configuration or custom settings record falls back to a new object, so the Set
        // helpers below always receive non-null inputs.
        var configuration = await _configurationService.GetConfiguration() ?? new PortalConfiguration();
        var customSettings = await _configurationService.GetCustomSettings() ?? new CustomSettings();
        // The WorkSpaces count is read synchronously and used twice: it is sent with the licence
        // request and shown as licences in use.
        var workspacesCount = _workspaceService.GetWorkSpacesCount();
        var systemInformation = await GetLatestVersion();
        // The licence request is keyed by the configuration's Id as a string, together with the
        // current count and the stored version.
        var licenseInformation = await GetLicense( configuration.Id.ToString(), workspacesCount, configuration.Version );
        var domains = await _configurationService.GetDirectoryAccounts();
        var accounts = await _amazonCoreService.GetAccounts();
        var workspaceWebConfigurations = await _workspaceWebService.GetConfigurations();
        var ec2InstanceTypes = await _resourcesService.GetEc2InstanceTypes();
        var ec2ScheduleTypes = await _resourcesService.GetEc2ScheduleTypes();

        // Runs before the model is built, so SetViewModelLicensing shows the ExpiryTime just
        // computed. Because it ends with UpdateConfiguration, every visit to this page writes the
        // configuration.
        await UpdateLicensingConfiguration( configuration, licenseInformation );

        // Each tab is filled by its own Set helper. The SaveChanges action for each tab receives
        // the same SettingsViewModel type and reads only its own section.
        var model = new SettingsViewModel()
        {
            Licensing = SetViewModelLicensing( configuration, licenseInformation, systemInformation, workspacesCount ),
            Portal = SetViewModelPortal( configuration, customSettings ),
            ActiveDirectory = SetActiveDirectoryViewModel( configuration, domains ),
            Aws = SetAmazonWebServiceViewModel( configuration, accounts, customSettings, workspaceWebConfigurations, ec2InstanceTypes, ec2ScheduleTypes ),
            RemoteService = SetRemoteServiceAccountViewModel( configuration ),
            Smtp = SetSmtpViewModel( configuration, customSettings ),
            Apps = SetApplicationsViewModel( configuration ),
            AutoChangeComputeType = SetAutoChangeComputeTypeViewModel( configuration )
        };

        return View( model );
    }



    // Post
    [Authorize( Policy = "Permissions.Navigation.Admin" )]
    public IActionResult UserTileConfiguration( UserTileConfigurationViewModel model )
    {
        // Synchronous. It hands the posted tile configuration to the user service and redirects to
        // Admin's Index, under a navigation policy, not a configuration one.
        _userService.UpdateUserTileConfiguration( model.TileConfiguration );

        return RedirectToAction( "Index", "Admin" );
    }

    // Post
    [Authorize( Policy = "Permissions.Navigation.Workspaces" )]
    public IActionResult UserWorkspaceColumnConfiguration( UserWorkspaceColumnConfigurationViewModel model )
    {
        // Guarded by the Workspaces navigation policy. It stores the posted column choice and
        // returns to the WorkSpaces list.
        _userService.UpdateUserWorkspaceColumnConfiguration( model.UserColumnConfiguration );

        return RedirectToAction( "Index", "Workspaces" );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Logging" )]
    public async Task<IActionResult> ViewLogFile()
    {
        try
        {
            // Create Log directory if it does not exist
            var path = System.AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            // The file name uses today's short date in the server culture, with slashes swapped
            // for underscores. Cultures that separate dates with dots or dashes keep those
            // characters unchanged.
            var date = DateTime.Now.Date.ToShortDateString().Replace( '/', '_' );
            var logName = "ServiceLog_" + date + ".txt";
            var filePath = Path.Combine( path, logName );

            // Create log folder to prevent error if no logs have been created
            if( !System.IO.Directory.Exists( path ) )
            {
                System.IO.Directory.CreateDirectory( path );
            }

            if( !System.IO.File.Exists( filePath ) )
            {
                // An empty file is written for today if none exists, so the reader below opens
                // successfully and the page shows an empty list.
                await System.IO.File.WriteAllTextAsync( filePath, "" );
            }

            var model = new ViewLogViewModel
            {
                LogFileContents = new List<string>()
            };

            var logfileContents = new List<string>();

            // The file is opened read-only. Each line is collected, then the list is reversed so
            // the newest entries appear first.
            using( var fileStream = new FileStream( filePath, FileMode.Open, FileAccess.Read ) )
            using( var streamReader = new StreamReader( fileStream ) )
            {
                while( !streamReader.EndOfStream )
                {
                    var line = await streamReader.ReadLineAsync();
                    logfileContents.Add( line );
                }
                logfileContents.Reverse();
                model.LogFileContents = logfileContents;
                return View( model );
            }
        }
        catch( FileNotFoundException )
        {
            var model = new ViewLogViewModel
            {
                LogFileContents = new List<string> { "No logs exist for today" }
            };
            return View( model );
        }
        catch( Exception ex )
        {
            // Any other failure returns a 500 whose body is the full exception text, stack trace
            // included.
            return StatusCode( 500, $"Error reading the log file: {ex.ToString()}" );
        }
    }

    /// <summary>
    /// Copies the AD fields of the configuration, both decrypted passwords included, into the AD
    /// tab model, along with the stored directory accounts for its domain list.
    /// </summary>
    private ActiveDirectoryViewModel SetActiveDirectoryViewModel( PortalConfiguration configuration, List<DirectoryAccount> domains )
    {
        var activeDirectoryViewModel = new ActiveDirectoryViewModel()
        {
            Forest = configuration.Forest,
            ADPwdDecrypted = configuration.ADPwdDecrypted,
            ADUser = configuration.ADUser,
            DefaultUserOU = configuration.DefaultUserOU,
            DisableDeleteComputerObject = configuration.DisableDeleteComputerObject,
            DisableLDAPs = configuration.DisableLDAPs,
            ForestAccount = configuration.ForestAccount,
            ForestPasswordDecrypted = configuration.ForestPasswordDecrypted,
            ForestGroupOu = configuration.ForestGroupOu,
            FQDN = configuration.FQDN,
            NetBiosName = configuration.NetBiosName,
            PreferredDomain = configuration.PreferredDomain,
            UpdateComputerDescription = configuration.UpdateComputerDescription,
            Domains = domains,
            EnableAdGroupSync = configuration.EnableAdGroupSync,
        };

        return activeDirectoryViewModel;
    }

    /// <summary>
    /// Builds the AWS tab from both records. Several pairs are renamed along the way, such as
    /// TagNames to FixedValues and LatencyFetchIntervalMinutes to LatencyFetchFrequency, and
    /// SaveChangesAws and SaveChangesWorkSpaces map them back.
    /// </summary>
    private AmazonWebServicesViewModel SetAmazonWebServiceViewModel( PortalConfiguration configuration, List<AWSAccount> accounts, CustomSettings customSettings, List<WorkspacesWebConfiguration> workspacesWebConfigurations, List<Ec2InstanceType> ec2InstanceTypes, List<Ec2ScheduleType> ec2ScheduleTypes )
    {
        var amazonWebServicesViewModel = new AmazonWebServicesViewModel()
        {
            MultiAccount = configuration.MultiAccount,
            WorkSpaces = configuration.WorkSpaces,
            WorkSpacesWeb = customSettings.WorkspaceWeb,
            WorkspacesWebConfigurations = workspacesWebConfigurations,
            WorkspaceEc2 = customSettings.WorkspaceEc2,
            EnableAnomolyDetection = customSettings.EnableAnomolyDetection,
            LatencyFetchFrequency = customSettings.LatencyFetchIntervalMinutes,
            Ec2InstanceTypes = ec2InstanceTypes,
            Ec2ScheduleTypes = ec2ScheduleTypes,
            WorkSpacesPools = customSettings.WorkspacesPools,
            WorkSpacePoolsSplitUnused = customSettings.WorkSpacePoolsSplitUnused,
            AwsBundles = configuration.AwsBundles,
            Reboot = configuration.Reboot,
            Region = configuration.Region,
            RebootTag = configuration.RebootTag,
            Accounts = accounts,
            ServiceUpdateFrequency = configuration.ServiceUpdateFrequency,
            AutoDelete = configuration.AutoDelete,
            AutoDeleteDays = configuration.AutoDeleteDays,
            AutoDeleteSafetyDays = configuration.AutoDeleteSafetyDays,
            AutoDeleteAutoStop = configuration.AutoDeleteAutoStop,
            AutoDeleteExcludeNotConnected = configuration.AutoDeleteExcludeNotConnected,
            AutoDeleteSimulate = customSettings.AutoDeleteSimulate,
            AutoProvision = configuration.AutoProvision,
            DiscountPercent = configuration.DiscountPercent,
            APFrequency = configuration.APFrequency,
            UnhealthyReboot = configuration.UnhealthyReboot,
            FixedValues = configuration.TagNames,
            GlobalAST = configuration.GlobalAST,
            ASTimeout = configuration.ASTimeout,
            MMR = customSettings.MMR,
            TerminateStandby = customSettings.TerminateStandby,
            DisableEncryptByDefault = customSettings.DisableEncryptByDefault,
            VolumeAvailabilityThreshold = customSettings.VolumeAvailabilityThreshold,
            PoolsVolumeWarningThreshold = customSettings.PoolsVolumeWarningThreshold,
            PoolsVolumeDangerThreshold = customSettings.PoolsVolumeDangerThreshold,
            CustomKMSKey = customSettings.CustomKMSKey,
            DisplayRealName = customSettings.DisplayRealName,
            DisplayUsername = customSettings.DisplayUsername,
            AppStream = configuration.AppStream,
            AppStreamBucket = configuration.AppStreamBucket,
            AppStreamSettings = configuration.AppStreamSettings,
            TerminateNeverConnectedDays = customSettings.TerminateNeverConnectedDays,
        };
        return amazonWebServicesViewModel;
    }

    /// <summary>
    /// One-to-one copy of the eight application fields that SaveChangesApps writes back.
    /// </summary>
    private ApplicationsViewModel SetApplicationsViewModel( PortalConfiguration configuration )
    {
        var applicationsViewModel = new ApplicationsViewModel()
        {
            Applications = configuration.Applications,
            AppGroup = configuration.AppGroup,
            CloudPaging = configuration.CloudPaging,
            NumecentAccount = configuration.NumecentAccount,
            DynamicApps = configuration.DynamicApps,
            DynAppPath = configuration.DynAppPath,
            AppStreamAppGroup = configuration.AppStreamAppGroup,
            AppStreamGrpContext = configuration.AppStreamGrpContext
        };

        return applicationsViewModel;
    }

    /// <summary>
    /// Copies the five values that SaveChangesAutoChangeComputeType saves. The local variable has
    /// the same name as its type, which C# allows.
    /// </summary>
    private AutoChangeComputeTypeViewModel SetAutoChangeComputeTypeViewModel( PortalConfiguration configuration )
    {
        var AutoChangeComputeTypeViewModel = new AutoChangeComputeTypeViewModel()
        {
            AutoChange = configuration.AutoChange,
            LPU = configuration.LPU,
            HPU = configuration.HPU,
            LMU = configuration.LMU,
            HMU = configuration.HMU,
        };
        return AutoChangeComputeTypeViewModel;
    }

    /// <summary>
    /// Maps RDP to Rdp and RemotePwdDecrypted to RemotePassword, the reverse of
    /// SaveChangesRemoteService.
    /// </summary>
    private RemoteServiceAccountViewModel SetRemoteServiceAccountViewModel( PortalConfiguration configuration )
    {
        var remoteServiceAccountViewModel = new RemoteServiceAccountViewModel()
        {
            RemoteUser = configuration.RemoteUser,
            RemotePassword = configuration.RemotePwdDecrypted,
            Rdp = configuration.RDP,
            DameWare = configuration.DameWare,
            MSRA = configuration.MSRA
        };
        return remoteServiceAccountViewModel;
    }

    /// <summary>
    /// SMTPPwdDecrypted fills SMTPPassword and PEmails fills PasswordExpiryEmails, mirroring
    /// SaveChangesSmtp.
    /// </summary>
    private SmtpViewModel SetSmtpViewModel( PortalConfiguration configuration, CustomSettings customSettings )
    {
        var smtpViewModel = new SmtpViewModel()
        {
            SMTPServer = configuration.SMTPServer,
            SMTPPort = configuration.SMTPPort,
            SMTPTLS = configuration.SMTPTLS,
            SMTPUser = configuration.SMTPUser,
            SMTPPassword = configuration.SMTPPwdDecrypted,
            FromEmail = configuration.FromEmail,
            PasswordExpiryEmails = configuration.PEmails,
            AlternateEmail = configuration.AlternateEmail,
            PasswordExpiryDays = customSettings.PasswordExpiryDays,
            GetAlterateEmailFromAD = customSettings.GetAlterateEmailFromAD,
            AlternateEmailAdAttribute = customSettings.AlternateEmailAdAttribute,
            UpdateFrequency = customSettings.UpdateFrequency,
            EnableEmailReminders = customSettings.EnableEmailReminders,
        };
        return smtpViewModel;
    }

    /// <summary>
    /// Key shows the configuration id that Settings also sends as the licence key. Expiry reads
    /// ExpiryTime after UpdateLicensingConfiguration has run, and InUse is the WorkSpaces count.
    /// </summary>
    private LicenseViewModel SetViewModelLicensing( PortalConfiguration configuration, WorkspacesManagerLicense licenseInformation, SystemInformation systemInformation, int workspacesCount )
    {
        var licenseViewModel = new LicenseViewModel()
        {
            Key = configuration.Id.ToString(),
            UpgradeAvailable = AppInfo.UpgradeAvailable( systemInformation ),
            Version = AppInfo.Version,
            Expiry = configuration.ExpiryTime,
            Purchased = licenseInformation.LicensePurchased,
            InUse = workspacesCount
        };
        return licenseViewModel;
    }

    /// <summary>
    /// Fills the Portal tab from both records, including the stored ClientSecret, EntraSecret and
    /// LitigationHoldSecret, which SaveChangesEnterprise writes back.
    /// </summary>
    private PortalViewModel SetViewModelPortal( PortalConfiguration configuration, CustomSettings customSettings )
    {
        var portalViewModel = new PortalViewModel()
        {
            Authority = configuration.Authority,
            ClientId = configuration.ClientId,
            ClientSecret = configuration.ClientSecret,
            DisableSelfService = configuration.DisableSelfService,
            LoginButtonName = configuration.LoginButtonName,
            OIDCAuthentication = configuration.OIDCAuthentication,
            DisableLogin = configuration.DisableLogin,
            SessionTimeout = configuration.SessionTimeout,
            GlobalEncryptedCookies = configuration.GlobalEncryptedCookies,
            PortalURL = configuration.PortalURL,
            UserChangePassword = configuration.UserChangePassword,
            UserRestore = configuration.UserRestore,
            UserMigrate = configuration.UserMigrate,
            UserRebuild = configuration.UserRebuild,
            DisableScheduler = configuration.DisableScheduler,
            ActivityReporting = configuration.ActivityReporting,
            ReportEmail = configuration.ReportEmail,
            RetentionDays = configuration.RetentionDays,
            ShowAuditLog = customSettings.ShowAuditLog,
            EventsToDisplay = customSettings.EventsToDisplay,
            ProxyAddress = configuration.ProxyAddress,
            UseSystemProxy = configuration.UseSystemProxy,
            EnableLitigationHold = customSettings.EnableLitigationHold,
            EnableLitigationHoldDailyCheck = customSettings.EnableLitigationHoldDailyCheck,
            LitigationHoldSecret = customSettings.LitigationHoldSecret,
            EntraEnabled = configuration.EntraEnabled,
            IntuneEnabled = configuration.IntuneEnabled,
            EntraTenantId = configuration.EntraTenantId,
            EntraClientId = configuration.EntraClientId,
            EntraSecret = configuration.EntraSecret,
            LogRemovalDays = configuration.LogRemovalDays,
            GeoLocationEnabled = configuration.GeoLocationEnabled,
            RdsDatabaseName = customSettings.RdsDatabaseName,
            SendDiagnostics = customSettings.SendDiagnostics
        };
        return portalViewModel;
    }

    /// <summary>
    /// Refreshes the licence fields from the licence service's answer, and saves the configuration
    /// whichever branch runs.
    /// </summary>
    private async Task UpdateLicensingConfiguration( PortalConfiguration configuration, WorkspacesManagerLicense licenseInformation )
    {
        // LicenseCount is overwritten with the purchased count before any check, so the
        // comparisons below use the newly reported figure.
        configuration.LicenseCount = licenseInformation.LicensePurchased;
        if( licenseInformation.IsValid )
        {
            // A valid licence moves the expiry to one month from now and stores two check values
            // as text: the expiry's day of year and the purchased count. With 250 licences and an
            // expiry on day 45 of the year, the stored values are '45' and '250'.
            configuration.isValid = true;
            configuration.ExpiryTime = DateTime.Now.AddMonths( 1 );
            configuration.HashDecrypted = configuration.ExpiryTime.DayOfYear.ToString();
            configuration.SaltDecrypted = licenseInformation.LicensePurchased.ToString();
            configuration.UpdateTime = DateTime.Now;
        }
        else
        {
            // For an invalid answer, the stored count text must equal the newly reported count.
            // Stored '250' with 250 reported passes; with 300 reported, the method logs the
            // discrepancy, writes the file entry and sets isValid false.
            if( configuration.SaltDecrypted != configuration.LicenseCount.ToString() )
            {
                _loggingService.CreateLog( "License Check Failed", "System Disabled. There is a discrepancy in license count. License count has been manually modified.", null, null, null, LoggingSeverity.Senstive );
                _amazonCoreService.WriteToFile( $"Check License failed 5050 System Disabled UserCount manually changed in DB {DateTime.Now.ToString()}" );
                configuration.isValid = false;
                configuration.UpdateTime = DateTime.Now;
            }

            // The stored day-of-year text must match the day of year of the stored ExpiryTime, so
            // an expiry changed to a different day fails this check.
            if( configuration.HashDecrypted != configuration.ExpiryTime.DayOfYear.ToString() )
            {
                _loggingService.CreateLog( "License Check Failed", "System Disabled. There is a discrepancy in expiry date. Expiry date has been manually modified.", null, null, null, LoggingSeverity.Senstive );
                _amazonCoreService.WriteToFile( $"Check License failed 5058 System Disabled Expiry Date manually changed in DB {DateTime.Now.ToString()}" );
                configuration.isValid = false;
                configuration.UpdateTime = DateTime.Now;
            }

            // An expiry at or before now sets isValid false and logs the expiry. A later expiry
            // sets isValid true and logs a warning that carries the date.
            if( configuration.ExpiryTime <= DateTime.Now )
            {
                configuration.isValid = false;
                _loggingService.CreateLog( "License Check Failed", $"System Disabled. License expired on {configuration.ExpiryTime.ToString()}", null, null, null, LoggingSeverity.Senstive );
            }
            else
            {
                configuration.isValid = true;
                _loggingService.CreateLog( "License Check Failed", $"Warning. License will expire on {configuration.ExpiryTime.ToString()}", null, null, null, LoggingSeverity.Senstive );
            }
            configuration.UpdateTime = DateTime.Now;
        }
        // The configuration is saved on both paths, so each call persists the fields recomputed
        // above.
        await _configurationService.UpdateConfiguration( configuration );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> TestSmtp()
    {
        try
        {
            // Sends a test message from FromEmail to the same address. MailMessage throws for a
            // null, empty or malformed address, and that lands in the catch.
            var config = await _configurationService.GetConfiguration();

            MailMessage mailMessage = new MailMessage( config.FromEmail, config.FromEmail )
            {
                Subject = "WSM SMTP Test",
                Body = "Testing SMTP configuration for WorkSpaces Manager"
            };

            _amazonCoreService.SendEmail( mailMessage );
            // Returns an HTML fragment for the page to insert. Failures are logged with the
            // exception and echoed back with their message.
            return Content( "<span class=\"text-success\">SMTP test succeeded" );
        }
        catch( Exception ex )
        {
            _loggingService.CreateErrorLog( ex.Message, nameof( ConfigurationController ), nameof( TestSmtp ), LoggingSeverity.Error, ex );
            return Content( $"<span class=\"text-danger\">SMTP test failed: {ex.Message}. The issue has been logged</span>" );
        }
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> ValidateActiveDirectory()
    {
        // Only the shell page. The validation results come from ValidateActiveDirectoryAjax.
        return View();
    }

    // Get
    [HttpGet]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> ValidateActiveDirectoryAjax()
    {
        // SetupErrors holds whatever the configuration service's ValidateActiveDirectory returns,
        // for the partial to list.
        var model = new ValidateActiveDirectoryViewModel
        {
            SetupErrors = await _configurationService.ValidateActiveDirectory()
        };

        return PartialView( model );
    }
    // Post
    [Authorize( Policy = "Permissions.Navigation.WorkspacesWeb" )]
    public async Task AddWorkspaceWebLogConfiguration( WorkspacesWebConfiguration model )
    {
        // The posted model is the entity itself and is passed straight to the service. The action
        // is guarded by the WorkspacesWeb navigation policy.
        await _workspaceWebService.AddWorkspacesWebConfiguration( model );
        _loggingService.CreateLog( "Add WorkspaceWeb Log Configuration", $"Add WorkspaceWeb Log Configuration ({model.BucketName})", null, null, User.Identity.Name );
    }

    // Delete
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task RemoveSchedule( int id )
    {
        // Removes the schedule type, then logs its id, since its name is never loaded here.
        await _configurationService.RemoveSchedule( id );
        _loggingService.CreateLog( "Remove Schedule", $"Remove Schedule ({id})", null, null, User.Identity.Name );
    }

    // Delete
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task RemoveInstanceType( int id )
    {
        // Removes the instance type, then logs its id, since its name is never loaded here.
        await _configurationService.RemoveInstanceType( id );
        _loggingService.CreateLog( "Remove Instance Type", $"Remove Instance Type ({id})", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> EditScheduleType( int id )
    {
        // Loads every schedule for the partial's list and the selected one for the form. An
        // unknown id leaves schedule null, and the mapping throws.
        var schedules = await _resourcesService.GetEc2ScheduleTypes();
        var schedule = await _resourcesService.GetEc2ScheduleType( id );
        var model = new EditScheduleViewModel
        {
            Id = id,
            ScheduleName = schedule.ScheduleName,
            WeekdayStart = schedule.WeekdayStart,
            WeekdayStop = schedule.WeekdayStop,
            SaturdayStart = schedule.SaturdayStart,
            SaturdayStop = schedule.SaturdayStop,
            SundayStart = schedule.SundayStart,
            SundayStop = schedule.SundayStop,
            Schedules = schedules,
        };
        return PartialView( model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task EditScheduleType( EditScheduleViewModel model )
    {
        // Get the schedule type
        var schedule = await _resourcesService.GetEc2ScheduleType( model.Id );

        // Only the name and the six start and stop times can be edited. The fetched record is
        // changed in place and saved.
        schedule.ScheduleName = model.ScheduleName;
        schedule.WeekdayStart = model.WeekdayStart;
        schedule.WeekdayStop = model.WeekdayStop;
        schedule.SaturdayStart = model.SaturdayStart;
        schedule.SaturdayStop = model.SaturdayStop;
        schedule.SundayStart = model.SundayStart;
        schedule.SundayStop = model.SundayStop;

        await _resourcesService.UpdateEc2ScheduleType( schedule );

        _loggingService.CreateLog( "Edit Schedule Type", $"Edit ScheduleType ({schedule.ScheduleName})", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddScheduleType()
    {
        // Add reuses the EditScheduleType partial, with Id left at its default and only the
        // existing schedules filled in.
        var model = new EditScheduleViewModel
        {
            Schedules = await _resourcesService.GetEc2ScheduleTypes(),
        };
        return PartialView( "EditScheduleType", model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task AddScheduleType( EditScheduleViewModel model )
    {
        // Builds a new schedule type from the same seven fields the edit form carries.
        var schedule = new Ec2ScheduleType()
        {
            ScheduleName = model.ScheduleName,
            WeekdayStart = model.WeekdayStart,
            WeekdayStop = model.WeekdayStop,
            SaturdayStart = model.SaturdayStart,
            SaturdayStop = model.SaturdayStop,
            SundayStart = model.SundayStart,
            SundayStop = model.SundayStop,
        };
        await _resourcesService.AddEc2ScheduleType( schedule );
        _loggingService.CreateLog( "Add ScheduleType", $"Add Schedule Type ({model.ScheduleName})", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> EditInstanceType( int id )
    {
        // Loads every instance type for the partial's list and the selected one for the form. An
        // unknown id leaves instanceType null, and the mapping throws.
        var instances = await _resourcesService.GetEc2InstanceTypes();
        var instanceType = await _resourcesService.GetEc2InstanceType( id );
        var model = new EditInstanceTypeViewModel
        {
            Id = id,
            FriendlyName = instanceType.FriendlyName,
            InstanceType = instanceType.InstanceType,
            KeyPairName = instanceType.KeyPairName,
            SecurityGroupId = instanceType.SecurityGroupId,
            SubnetId = instanceType.SubnetId,
            AwsAccountId = instanceType.AwsAccountId,
            AmiId = instanceType.AmiId,
            Region = instanceType.Region,
            Enabled = instanceType.Enabled,
            Instances = instances,
            VolumeSizeGB = instanceType.VolumeSizeGB,
            Encrypted = instanceType.Encrypted,
            FqdnToJoin = instanceType.FqdnToJoin,
            DomainJoin = instanceType.DomainJoin,
            TargetOu = instanceType.TargetOu,
            ShutdownWarningMinutes = instanceType.ShutdownWarningMinutes,
            SimulateShutdown = instanceType.SimulateShutdown,
            CpuSafeShutdownPercent = instanceType.CpuSafeShutdownPercent,
            Ec2Role = instanceType.Ec2Role,
        };
        return PartialView( model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task EditInstanceType( EditInstanceTypeViewModel model )
    {
        // Get the instance type
        var instanceType = await _resourcesService.GetEc2InstanceType( model.Id );

        // Every editable field is overwritten from the post, the same eighteen fields the add
        // action sets. Id is not assigned, so the stored record keeps its identity.
        instanceType.FriendlyName = model.FriendlyName;
        instanceType.InstanceType = model.InstanceType;
        instanceType.KeyPairName = model.KeyPairName;
        instanceType.SecurityGroupId = model.SecurityGroupId;
        instanceType.SubnetId = model.SubnetId;
        instanceType.AwsAccountId = model.AwsAccountId;
        instanceType.AmiId = model.AmiId;
        instanceType.Region = model.Region;
        instanceType.Enabled = model.Enabled;
        instanceType.VolumeSizeGB = model.VolumeSizeGB;
        instanceType.Encrypted = model.Encrypted;
        instanceType.TargetOu = model.TargetOu;
        instanceType.DomainJoin = model.DomainJoin;
        instanceType.FqdnToJoin = model.FqdnToJoin;
        instanceType.ShutdownWarningMinutes = model.ShutdownWarningMinutes;
        instanceType.SimulateShutdown = model.SimulateShutdown;
        instanceType.CpuSafeShutdownPercent = model.CpuSafeShutdownPercent;
        instanceType.Ec2Role = model.Ec2Role;

        await _resourcesService.UpdateEc2InstanceType( instanceType );

        _loggingService.CreateLog( "Edit Instance Type", $"Edit Instance Type ({model.FriendlyName})", null, null, User.Identity.Name );
    }

    // Get
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task<IActionResult> AddInstanceType()
    {
        // Shares the EditInstanceType partial. Only the existing instance list is filled in.
        var model = new EditInstanceTypeViewModel
        {
            Instances = await _resourcesService.GetEc2InstanceTypes(),
        };
        return PartialView( "EditInstanceType", model );
    }

    // Post
    [HttpPost]
    [Authorize( Policy = "Permissions.Configuration.Settings" )]
    public async Task AddInstanceType( EditInstanceTypeViewModel model )
    {
        var instanceType = new Ec2InstanceType()
        {
            FriendlyName = model.FriendlyName,
            InstanceType = model.InstanceType,
            KeyPairName = model.KeyPairName,
            SecurityGroupId = model.SecurityGroupId,
            SubnetId = model.SubnetId,
            AwsAccountId = model.AwsAccountId,
            AmiId = model.AmiId,
            Region = model.Region,
            Enabled = model.Enabled,
            VolumeSizeGB = model.VolumeSizeGB,
            Encrypted = model.Encrypted,
            Ec2Role = model.Ec2Role,
            FqdnToJoin = model.FqdnToJoin,
            DomainJoin = model.DomainJoin,
            TargetOu = model.TargetOu,
            ShutdownWarningMinutes = model.ShutdownWarningMinutes,
            SimulateShutdown = model.SimulateShutdown,
            CpuSafeShutdownPercent = model.CpuSafeShutdownPercent,
        };
        await _resourcesService.AddEc2InstanceType( instanceType );
        _loggingService.CreateLog( "Add Instance Type", $"Add Instance Type ({model.FriendlyName})", null, null, User.Identity.Name );
    }

    /// <summary>
    /// Returns 404 when the tag name does not exist, and an empty 200 after saving the ShowColumn
    /// flag.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ToggleTagDisplayColumn( int tagId, bool displayTag )
    {
        var tag = await _configurationService.GetTagName( tagId );

        if( tag == null )
        {
            return NotFound();
        }

        tag.ShowColumn = displayTag;
        await _configurationService.UpdateTagName( tag );

        return Ok();
    }

    /// <summary>
    /// Renders a value for the change log: null becomes '(null)', a blank or whitespace-only string
    /// becomes '(empty)', and anything else its ToString text.
    /// </summary>
    private static string FormatValue( object value )
    {
        if( value is null )
            return "(null)";

        if( value is string s )
            return string.IsNullOrWhiteSpace( s ) ? "(empty)" : s;

        return value.ToString();
    }

    /// <summary>
    /// Compares values by their ToString text with ordinal comparison, so equal boxed numbers or
    /// identical strings record nothing. Null to '' counts as a change, because null text does not
    /// equal empty, and logs "Name: '(null)' -&gt; '(empty)'". False to true logs "'False' -&gt;
    /// 'True'".
    /// </summary>
    private static void AddChange( List<string> changes, string fieldName, object oldValue, object newValue, bool isSecret = false )
    {
        var oldStr = oldValue?.ToString();
        var newStr = newValue?.ToString();

        // Two values whose ToString output matches, such as objects that print only their type
        // name, count as unchanged.
        if( !string.Equals( oldStr, newStr, StringComparison.Ordinal ) )
        {
            if( isSecret )
            {
                // A secret field reports only that it changed. The return skips the line that
                // would print both values.
                changes.Add( $"{fieldName}: [updated]" );
                return;
            }

            changes.Add( $"{fieldName}: '{FormatValue( oldValue )}' -> '{FormatValue( newValue )}'" );
        }
    }

    /// <summary>
    /// Asks the user service to reset the column choice for the posted user id, then returns to the
    /// WorkSpaces list.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ResetUserWorkspaceColumnConfiguration( Guid userId )
    {
        await _userService.ResetWorkspaceColumnConfiguration( userId );
        return RedirectToAction( "Index", "WorkSpaces" );
    }

    /// <summary>
    /// Asks the user service to select all columns for the posted user id, then returns to the
    /// WorkSpaces list.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SelectAllUserWorkspaceColumnConfiguration( Guid userId )
    {
        await _userService.SelectAllUserWorkspaceColumnConfiguration( userId );
        return RedirectToAction( "Index", "WorkSpaces" );
    }
}
