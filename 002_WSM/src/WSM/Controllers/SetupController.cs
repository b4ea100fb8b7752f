/*
 * Runs a first-run setup wizard over anonymous requests. Status actions report whether the
 * database is reachable, whether the schema exists, and whether a portal configuration and a
 * customer administrator already exist, each returning a partial view. The configuration POST
 * actions check licence, directory and SMTP input one group at a time and then create the
 * configuration, and each returns 409 once a configuration exists. Error lists from
 * PortalSetupService are merged into ModelState and sent back in one JSON shape. A successful SMTP
 * check gives the client a time-limited protected value, which CreateConfiguration checks against
 * the SMTP fields it receives.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using System.DirectoryServices;

using Microsoft.AspNetCore.Authorization;

using Microsoft.AspNetCore.DataProtection;

using Microsoft.AspNetCore.Hosting;

using Microsoft.AspNetCore.Mvc;

using Microsoft.EntityFrameworkCore;

using Models;

using Models.Context;

using Models.Setup;

using WSM.Configuration;

using WSM.Data;

using WSM.Helpers;

using Services;

using Services.AmazonWsm;

using Amazon.SecurityToken;

using Microsoft.AspNetCore.Identity;

using WSM.ViewModels.Setup;



namespace WSM.Controllers

{
    /// <summary>
    /// Anonymous access is needed because setup runs before any account exists. The configuration
    /// and administrator POST actions guard themselves by checking for an existing configuration or
    /// administrator. NoStore keeps wizard status responses from being cached.
    /// </summary>
    [AllowAnonymous]

    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]

    public class SetupController : Controller

    {

        /// <summary>
        /// A factory is used so each status check opens and disposes its own short-lived context.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        private readonly DatabaseSettings _databaseSettings;
        private readonly IWebHostEnvironment _env;
        private readonly IConfigurationService _configurationService;
        private readonly UserManager<WsmUser> _userManager;
        /// <summary>
        /// Only values protected under this same purpose string can be unprotected by
        /// HasValidSmtpTicket, so changing the string invalidates any values already issued.
        /// </summary>
        private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _smtpValidationProtector;



        private readonly PortalSetupService _setup;
        private readonly RoleManager<WsmRole> _roleManager;        private readonly IAmazonCoreService _amazonCoreService;

        public SetupController(IDbContextFactory<WsmContext> contextFactory

            ,DatabaseSettings databaseSettings

            , IWebHostEnvironment env

            , IConfigurationService configurationService

            , UserManager<WsmUser> userManager,
            RoleManager<WsmRole> roleManager,
            IAmazonCoreService amazonCoreService,
            IDataProtectionProvider dataProtectionProvider,
            PortalSetupService setup
            )
        {
            _setup = setup;
            _contextFactory = contextFactory;
            _databaseSettings = databaseSettings;
            _env = env;
            _configurationService = configurationService;
            _userManager = userManager;
            _roleManager = roleManager;
            _amazonCoreService = amazonCoreService;
            _smtpValidationProtector = dataProtectionProvider.CreateProtector("WSM.Setup.SmtpValidation.v1");

        }

        public IActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Sorts the database into three states. If both the connection and the configuration read
        /// succeed, it is Complete. A failure whose message names a missing PortalConfiguration
        /// object gives NoStructure, and any other failure gives NotConnected. The second try block
        /// sets PortalConfigured on its own, and a null result leaves it at its default.
        /// </summary>
        public async Task<IActionResult> Database()
        {
            // This is true only when WSMCORE_SECRET_KEY holds a non-empty value.
            DatabaseViewModel model = new DatabaseViewModel()
            {
                IsEnviromentalVariableConfigured = String.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSMCORE_SECRET_KEY"))?false:true,
                DatabaseSettings = _databaseSettings
            };
            try
            {
                await using (var _db = _contextFactory.CreateDbContext())
                {
                    // Opening the connection first makes a connection failure surface here. Its
                    // message will not match the missing-table text, so it is classed as
                    // NotConnected.
                    await _db.Database.OpenConnectionAsync();
                    await _db.Database.CloseConnectionAsync();
                    PortalConfiguration? portal = await _configurationService.GetConfiguration();
                    model.DatabaseStatus = DatabaseStatus.Complete;
                }
            }
            catch (Exception ex)
            {
                // This is an exact string match, so any other wording of the missing-object error
                // falls through to NotConnected.
                if(ex.Message == "Invalid object name 'PortalConfiguration'.")
                {
                    model.DatabaseStatus = DatabaseStatus.NoStructure;
                }
                else
                {
                    model.DatabaseStatus = DatabaseStatus.NotConnected;
                }
            }


            try
            {
                PortalConfiguration? portal = await _configurationService.GetConfiguration();
                if(portal != null)
                {
                    model.PortalConfigured = true;
                }
            }catch
            {
                model.PortalConfigured = false;
            }

            return PartialView(model);
        }

        /// <summary>
        /// Both Authentication and CreateAdminAccount use this one check.
        /// </summary>
        private Task<bool> HasCustomerAdministratorAsync()
        {
            return _setup.HasCustomerAdministratorAsync();
        }

        /// <summary>
        /// Roles are seeded on every visit. The SuperAdmin is seeded only when no user holds that
        /// role, so repeat visits do not duplicate it. IsSuperAdminSetup comes from the customer
        /// administrator check, not from the seeded SuperAdmin.
        /// </summary>
        public async Task<IActionResult> Authentication()
        {
            await ContextSeed.SeedRolesAsync(_userManager, _roleManager);
            IList<WsmUser> superAdmins = await _userManager.GetUsersInRoleAsync("SuperAdmin");
            if (!superAdmins.Any())
            {
                await ContextSeed.SeedSuperAdminAsync(_userManager, _roleManager);
            }

            AuthenticationViewModel model = new AuthenticationViewModel();
            model.IsSuperAdminSetup = await HasCustomerAdministratorAsync();
            return PartialView(model);
        }

        /// <summary>
        /// Once a configuration exists, the view gets only IsPortalConfigured = true, so no stored
        /// values are sent back to the form. Otherwise the form is prefilled with defaults.
        /// </summary>
        public async Task<IActionResult> Configuration()
        {
            PortalConfiguration? portal = await _configurationService.GetConfiguration();
            if (portal != null)
            {
                return PartialView(new ConfigurationViewModel()
                {
                    IsPortalConfigured = true
                });
            }
            else
            {
                ConfigurationViewModel model = new ConfigurationViewModel { IsPortalConfigured = false, IsValid = true, Region = "eu-west-1", ASTimeout = 60, APFrequency = 15, LicInUse = 1, AwsBundles = false, RDP = false, DryRun = false, Reboot = false, AutoChange = false, Forest = false, UserRebuild = false, UserRestore = false, UserMigrate = false, MultiAccount = false, SMTPTLS = true, CloudPaging = false, WorkSpaces = true, AppStream = false, DisableScheduler = false, ActivityReporting = false, AutoDelete = false, AutoDeleteExcludeNotConnected=false,UnhealthyReboot=false, DynamicApps=false, GlobalAST=false };
                // An empty string here means the AWS account could not be resolved.
                model.Account = await GetAwsAccount();
                return PartialView(model);
            }
        }

        /// <summary>
        /// Copies every service error into ModelState and reports success as ModelState.IsValid, so
        /// model-binding errors also fail the response. Blank messages become "Enter a valid
        /// value.". For example, service errors {"ADUser": ["x"]} plus a blank binding error on
        /// Region give success false with errors under both keys.
        /// </summary>
        private IActionResult SetupResult(SetupResult result, string? ticket = null)
        {
            foreach (KeyValuePair<string, string[]> error in result.Errors)
            {
                foreach (string message in error.Value)
                {
                    ModelState.AddModelError(error.Key, message);
                }
            }

            return Json(new
            {
                success = ModelState.IsValid,
                ticket,
                errors = ModelState
                    .Where(x => x.Value!.Errors.Count > 0)
                    .ToDictionary(
                        x => x.Key,
                        x => x.Value!.Errors
                            .Select(e => string.IsNullOrEmpty(e.ErrorMessage) ? "Enter a valid value." : e.ErrorMessage)
                            .ToArray())
            });
        }

        /// <summary>
        /// Removes ModelState entries for every key not listed, so a step is judged only on its own
        /// fields even though the whole ConfigurationViewModel was bound. Keys must match exactly.
        /// </summary>
        private void KeepFields(params string[] fields)
        {
            foreach (string key in ModelState.Keys.Where(k => !fields.Contains(k)).ToArray())
            {
                ModelState.Remove(key);
            }
        }

        /// <summary>
        /// Expects the unprotected text "expiry|fingerprint" as written by ValidateSmtp. It passes
        /// only if there are exactly two parts, the expiry parses, the current Unix time is before
        /// the expiry, and the fingerprint recomputed from the submitted model matches. Editing
        /// fingerprinted SMTP fields after the test therefore fails it. A missing or altered value
        /// makes Unprotect throw, which returns false.
        /// </summary>
        private bool HasValidSmtpTicket(ConfigurationViewModel model)
        {
            try
            {
                string[] parts = _smtpValidationProtector
                    .Unprotect(model.SmtpValidationTicket ?? "")
                    .Split('|');

                return parts.Length == 2
                    && long.TryParse(parts[0], out long expires)
                    && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expires
                    && parts[1] == PortalSetupService.SmtpFingerprint(model);
            }
            catch
            {
                return false;
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateConfiguration(ConfigurationViewModel model)
        {
            // Creating the configuration is one-shot: if one is already stored, the request is
            // refused with 409.
            PortalConfiguration? existing = await _configurationService.GetConfiguration();
            if (existing != null)
            {
                return Conflict();
            }

            // Skipping SMTP drops errors on keys starting with SMTP and on FromEmail and
            // SmtpTestRecipient, so those required-field rules do not block creation.
            if (model.SkipSmtp)
            {
                foreach (string key in ModelState.Keys
                    .Where(k => k.StartsWith("SMTP") || k == "FromEmail" || k == "SmtpTestRecipient")
                    .ToArray())
                {
                    ModelState.Remove(key);
                }
            }

            if (!ModelState.IsValid)
            {
                return SetupResult(new SetupResult());
            }

            try
            {
                // The protected value is checked here and passed to the service as a boolean.
                return SetupResult(await _setup.CreateConfigurationAsync(model, HasValidSmtpTicket(model)));
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and the caller gets a generic message
                // instead of exception details.
                _amazonCoreService.WriteToFile($"Portal setup failed ({ex.GetType().Name}).");
                ModelState.AddModelError("General", "Unable to create the portal configuration. Check database connectivity and schema compatibility, then try again.");
                return SetupResult(new SetupResult());
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ValidateLicense(ConfigurationViewModel model)
        {
            PortalConfiguration? existing = await _configurationService.GetConfiguration();
            if (existing != null)
            {
                return Conflict();
            }

            // The licence step is judged only on errors for Id, UseSystemProxy and ProxyAddress.
            KeepFields("Id", "UseSystemProxy", "ProxyAddress");
            return SetupResult(ModelState.IsValid ? await _setup.ValidateLicenseAsync(model) : new SetupResult());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ValidateDirectory(ConfigurationViewModel model)
        {
            PortalConfiguration? existing = await _configurationService.GetConfiguration();
            if (existing != null)
            {
                return Conflict();
            }

            // The directory step keeps the account, region, cost bucket, AD and remote credential
            // fields.
            KeepFields("Account", "Region", "CostBucket", "ADDomain", "ADUser", "ADPwd", "ADPwdDecrypted", "NetBiosName", "FQDN", "DefaultUserOU", "RemoteUser", "RemotePwd", "RemotePwdDecrypted");
            return SetupResult(ModelState.IsValid ? await _setup.ValidateDirectoryAsync(model) : new SetupResult());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ValidateSmtp(ConfigurationViewModel model)
        {
            PortalConfiguration? existing = await _configurationService.GetConfiguration();
            if (existing != null)
            {
                return Conflict();
            }

            KeepFields("SMTPServer", "SMTPPort", "SMTPUser", "SMTPPwd", "SMTPPwdDecrypted", "SMTPTLS", "FromEmail", "SmtpTestRecipient");
            if (!ModelState.IsValid)
            {
                return SetupResult(new SetupResult());
            }

            // RequestAborted lets a client disconnect cancel a slow SMTP attempt.
            SetupResult result = await _setup.ValidateSmtpAsync(model, HttpContext.RequestAborted);
            // The expiry is set 30 minutes ahead in Unix seconds and followed by the fingerprint.
            // For example, at time 1000000 the text becomes "1001800|fingerprint". The client must
            // send it back as SmtpValidationTicket when creating the configuration.
            string? smtpTicket = result.Success
                ? _smtpValidationProtector.Protect($"{DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds()}|{PortalSetupService.SmtpFingerprint(model)}")
                : null;
            return SetupResult(result, smtpTicket);
        }

        /// <summary>
        /// Uses the AWS SDK default credential chain. Any failure, including missing credentials,
        /// returns "".
        /// </summary>
        private async Task<string> GetAwsAccount()
        {
            try {
                using var stsClient = new AmazonSecurityTokenServiceClient();
                var response = await stsClient.GetCallerIdentityAsync(new Amazon.SecurityToken.Model.GetCallerIdentityRequest());
                return response.Account;
            }catch
            {
                return "";
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateAdminAccount(AuthenticationViewModel model)
        {
            // Once a customer administrator exists, posting again only redirects, so no second
            // account is made.
            if(await HasCustomerAdministratorAsync())
            {
                return RedirectToAction(nameof(Authentication));
            }

            if (ModelState.IsValid)
            {
                SetupResult result = await _setup.CreateAdministratorAsync(model);
                if (result.Success)
                {
                    return RedirectToAction(nameof(Authentication));
                }

                foreach (KeyValuePair<string, string[]> error in result.Errors)
                {
                    foreach (string message in error.Value)
                    {
                        ModelState.AddModelError(error.Key, message);
                    }
                }
            }

            // Re-rendering with the posted model shows the errors that were copied into
            // ModelState.
            return PartialView("Authentication", model);
        }

        /// <summary>
        /// Recycles the IIS application pool named PortalCore. The empty catch means a
        /// configuration read that throws, such as when there is no schema, does not block the
        /// recycle. A failure returns 500 with the exception message.
        /// </summary>
        public async Task<IActionResult> Restart()
        {
            // Anonymous only while setup runs: once a portal configuration can be read, it is refused.
            try { if (await _configurationService.GetConfiguration() != null) return Forbid(); } catch { }
            string appPoolName = "PortalCore";
            try
            {
                // Invoking Recycle on the pool may restart the process serving this app after the
                // response is sent.
                DirectoryEntry appPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + appPoolName);
                appPool.Invoke("Recycle", null);
                appPool.CommitChanges();
                appPool.Close();

                return Ok(new
                {
                    success = true,
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    error = "Failed to recycle app pool",
                    details = ex.Message
                });
            }
        }


        /// <summary>
        /// Returns an int model for the view. It is 1 when the connection and the configuration
        /// read both work, even if the configuration is null. It is 0 when the connection opens but
        /// the read throws, and -1 when the connection cannot be opened.
        /// </summary>
        public async Task<IActionResult> ValidateDatabase()
        {
            try
            {
                using (var _db = _contextFactory.CreateDbContext())
                {
                    await _db.Database.OpenConnectionAsync();
                    await _db.Database.CloseConnectionAsync();
                    try
                    {
                        PortalConfiguration? portal = await _configurationService.GetConfiguration();
                        return PartialView("ValidateDatabase", 1);
                    }
                    catch
                    {
                        return PartialView("ValidateDatabase", 0);
                    }
                }
            }
            catch
            {
                return PartialView("ValidateDatabase", -1);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MigrateDatabase()
        {
            // The result from MigrationRunner is returned with status 200 whatever it contains.
            var runner = new MigrationRunner(_env);
            var result = await runner.RunMigrationAsync(_databaseSettings.ConnectionString);
            return Ok(result);
        }

        /// <summary>
        /// Returns true when a configuration exists. Unlike Database and ValidateDatabase, this
        /// action lets exceptions from GetConfiguration propagate.
        /// </summary>
        public async Task<IActionResult> CheckConfiguration()
        {
            PortalConfiguration? portal = await _configurationService.GetConfiguration();
            if (portal == null)
            {
                return PartialView(false);
            }
            else
            {
                return PartialView(true);
            }
        }


    }
}
