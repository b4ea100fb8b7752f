/*
 * Drives first-run portal setup. It checks whether a configuration and a customer administrator
 * exist, then validates each wizard step: the license key over HTTP, the directory credentials
 * over LDAP, and SMTP by sending a test message. It then creates the first administrator and
 * finally writes the portal configuration, the master account record and default settings. Every
 * public step resets the shared ModelState field, collects errors into it through Validate and the
 * step's own checks, and returns it. CreateConfigurationAsync repeats the license and directory
 * checks itself and takes the SMTP outcome as a flag, so it does not depend on earlier steps
 * having run.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Helpers;

namespace Models.Setup
{
    public sealed class PortalSetupService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly WsmContext _identityContext;
        private readonly UserManager<WsmUser> _users;
        private readonly RoleManager<WsmRole> _roles;
        /// <summary>
        /// Holds errors for the call in progress. Every public validating method replaces it with a
        /// new SetupResult first, so the instance only ever reports its latest call's errors.
        /// </summary>
        private SetupResult ModelState = new();

        public PortalSetupService(IDbContextFactory<WsmContext> contextFactory, WsmContext identityContext, UserManager<WsmUser> users, RoleManager<WsmRole> roles)
        {
            _contextFactory = contextFactory;
            _identityContext = identityContext;
            _users = users;
            _roles = roles;
        }

        /// <summary>
        /// Reads only AccountId and Region of the first configuration row, untracked. The first
        /// flag is true when any configuration row exists, and missing values fall back to an empty
        /// account and the eu-west-1 region.
        /// </summary>
        public async Task<PortalSetupStatus> StatusAsync(CancellationToken token = default)
        {
            var context = await _contextFactory.CreateDbContextAsync(token);
            try
            {
                var current = await context.PortalConfiguration
                    .AsNoTracking()
                    .Select(x => new { x.AccountId, x.Region })
                    .FirstOrDefaultAsync(token);

                var hasAdministrator = current != null;

                return new PortalSetupStatus(hasAdministrator, await HasCustomerAdministratorAsync(), current?.AccountId ?? "", current?.Region ?? "eu-west-1");
            }
            finally
            {
                // Disposed in finally so the context is released even if the query or the
                // administrator check throws.
                await context.DisposeAsync();
            }
        }

        /// <summary>
        /// True only when the SuperAdmin role exists and has at least one member whose normalized
        /// email differs, case-insensitively, from the fixed reserved address. A role holding only
        /// that reserved user counts as having no customer administrator.
        /// </summary>
        public async Task<bool> HasCustomerAdministratorAsync()
        {
            if (!await _roles.RoleExistsAsync("SuperAdmin"))
                return false;

            var users = await _users.GetUsersInRoleAsync("SuperAdmin");
            return users.Any(u => !string.Equals(u.NormalizedEmail, "SUPERADMIN@PORTAL.EXAMPLE", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Property names each step keeps from Validate; annotation errors on other properties of
        /// the shared model are dropped for that step.
        /// </summary>
        private static readonly string[] LicenseFields = { nameof(SetupConfiguration.Id), nameof(SetupConfiguration.UseSystemProxy), nameof(SetupConfiguration.ProxyAddress) };
        private static readonly string[] DirectoryFields = { nameof(SetupConfiguration.Account), nameof(SetupConfiguration.Region), nameof(SetupConfiguration.CostBucket), nameof(SetupConfiguration.ADDomain), nameof(SetupConfiguration.ADUser), nameof(SetupConfiguration.ADPwd), nameof(SetupConfiguration.ADPwdDecrypted), nameof(SetupConfiguration.NetBiosName), nameof(SetupConfiguration.FQDN), nameof(SetupConfiguration.DefaultUserOU), nameof(SetupConfiguration.RemoteUser), nameof(SetupConfiguration.RemotePwd), nameof(SetupConfiguration.RemotePwdDecrypted) };
        private static readonly string[] SmtpFields = { nameof(SetupConfiguration.SMTPServer), nameof(SetupConfiguration.SMTPPort), nameof(SetupConfiguration.SMTPUser), nameof(SetupConfiguration.SMTPPwd), nameof(SetupConfiguration.SMTPPwdDecrypted), nameof(SetupConfiguration.SMTPTLS), nameof(SetupConfiguration.FromEmail), nameof(SetupConfiguration.SmtpTestRecipient) };

        /// <summary>
        /// Runs all data-annotation checks on the model, then records only errors whose member is
        /// in fields, or every error when fields is null. An error with no member names is filed
        /// under General, which no field list contains, so such errors appear only when fields is
        /// null.
        /// </summary>
        private void Validate(object model, string[]? fields = null)
        {
            var results = new List<ValidationResult>();
            Validator.TryValidateObject(model, new ValidationContext(model), results, validateAllProperties: true);
            foreach (var result in results)
            {
                foreach (var member in result.MemberNames.DefaultIfEmpty("General"))
                {
                    if (fields == null || fields.Contains(member))
                        ModelState.AddModelError(member, result.ErrorMessage ?? "Enter a valid value.");
                }
            }
        }

        public async Task<SetupResult> ValidateLicenseAsync(SetupConfiguration model)
        {
            ModelState = new SetupResult();
            Validate(model, LicenseFields);
            // The license service is contacted only if the annotated fields passed. With
            // UseSystemProxy off, an empty proxy is passed and the request goes out without one.
            if (ModelState.IsValid)
                await ValidateLicenseKey(model.Id, model.UseSystemProxy ? model.ProxyAddress : "");
            return ModelState;
        }

        public Task<SetupResult> ValidateDirectoryAsync(SetupConfiguration model)
        {
            ModelState = new SetupResult();
            Validate(model, DirectoryFields);
            // A blank or whitespace-only password adds an error here regardless of what the
            // annotations accept.
            if (string.IsNullOrWhiteSpace(model.ADPwdDecrypted))
                ModelState.AddModelError(nameof(model.ADPwdDecrypted), "Enter the directory service account password.");
            if (ModelState.IsValid)
                ValidateActiveDirectory(model.ADUser, model.ADPwdDecrypted, model.ADDomain, model.NetBiosName, model.FQDN, model.DefaultUserOU);
            return Task.FromResult(ModelState);
        }

        /// <summary>
        /// Serializes the SMTP settings to JSON, hashes them with SHA-256 and returns uppercase
        /// hex. Changing any listed value, including the decrypted password or the test recipient,
        /// gives a different string; the encrypted SMTPPwd is not part of it.
        /// </summary>
        public static string SmtpFingerprint(SetupConfiguration model)
        {
            var value = JsonSerializer.Serialize(new { model.SMTPServer, model.SMTPPort, model.SMTPUser, model.SMTPPwdDecrypted, model.SMTPTLS, model.FromEmail, model.SmtpTestRecipient });
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }

        private void ValidateSmtpFields(SetupConfiguration model)
        {
            if (string.IsNullOrWhiteSpace(model.SMTPServer)) ModelState.AddModelError(nameof(model.SMTPServer), "Enter an SMTP server.");
            // Rejects a missing port and anything outside 1–65535; for example 0 or 70000 add an
            // error, while 587 passes.
            if (model.SMTPPort is null or < 1 or > 65535) ModelState.AddModelError(nameof(model.SMTPPort), "Enter a port between 1 and 65535.");
            // Null becomes an empty string, which MailAddress.TryCreate rejects, so a missing
            // address is reported the same as a malformed one.
            if (!MailAddress.TryCreate(model.FromEmail ?? "", out _)) ModelState.AddModelError(nameof(model.FromEmail), "Enter a valid sender email address.");
            if (!MailAddress.TryCreate(model.SmtpTestRecipient ?? "", out _)) ModelState.AddModelError(nameof(model.SmtpTestRecipient), "Enter an email address to receive the test message.");
        }

        public async Task<SetupResult> ValidateSmtpAsync(SetupConfiguration model, CancellationToken token = default)
        {
            ModelState = new SetupResult();
            Validate(model, SmtpFields);
            ValidateSmtpFields(model);
            // No connection is attempted unless both the annotation and SMTP field checks passed,
            // which is what makes the null-forgiving uses of SMTPPort, FromEmail and
            // SmtpTestRecipient below hold.
            if (!ModelState.IsValid) return ModelState;
            try
            {
                // Credentials are attached only when a user name is given; otherwise the server is
                // contacted without them.
                using var client = new SmtpClient(model.SMTPServer, model.SMTPPort!.Value)
                {
                    EnableSsl = model.SMTPTLS,
                    UseDefaultCredentials = false,
                    Credentials = string.IsNullOrWhiteSpace(model.SMTPUser) ? null : new NetworkCredential(model.SMTPUser, model.SMTPPwdDecrypted)
                };
                using var message = new MailMessage(model.FromEmail!, model.SmtpTestRecipient!) { Subject = "WorkSpaces Manager — email setup test", Body = "Your WorkSpaces Manager SMTP settings successfully sent this test message." };
                // The linked source cancels on the caller's token or after 30 seconds, whichever
                // comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                await client.SendMailAsync(message, timeout.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation requested by the caller propagates. A timeout from the linked
                // source fails this filter and falls through to the general catch.
                throw;
            }
            catch
            {
                // Every other failure, including the 30-second timeout, becomes one error on
                // SMTPServer, and the exception detail is not reported.
                ModelState.AddModelError(nameof(model.SMTPServer), "The test email could not be sent. Check the server, port, TLS, credentials and allowed sender, then try again.");
            }
            return ModelState;
        }

        public async Task<SetupResult> CreateAdministratorAsync(SetupAdministrator model)
        {
            ModelState = new SetupResult();
            Validate(model);
            // The reserved address is refused even though it passes the annotations, because
            // HasCustomerAdministratorAsync ignores a user with that address.
            if (string.Equals(model.Email?.Trim(), "superadmin@portal.example", StringComparison.OrdinalIgnoreCase))
                ModelState.AddModelError("Email", "Use your own email address for the customer administrator.");
            if (!ModelState.IsValid)
                return ModelState;

            // A serializable transaction wraps the existence check and the inserts. Returning
            // before CommitAsync disposes it uncommitted, which rolls back any role or user
            // created earlier in this call.
            await using var transaction = await _identityContext.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            // If a customer administrator already exists, nothing is created and the result
            // carries no errors.
            if (await HasCustomerAdministratorAsync())
                return ModelState;

            if (!await _roles.RoleExistsAsync("SuperAdmin"))
            {
                var role = await _roles.CreateAsync(new WsmRole("SuperAdmin"));
                if (!role.Succeeded)
                {
                    AddIdentityErrors(role);
                    return ModelState;
                }
            }

            // The email address doubles as the user name.
            var user = new WsmUser
            {
                FirstName = model.FirstName,
                LastName = model.LastName,
                Email = model.Email,
                UserName = model.Email,
                EmailConfirmed = true
            };
            var result = await _users.CreateAsync(user, model.Password);
            if (!result.Succeeded)
            {
                AddIdentityErrors(result);
                return ModelState;
            }

            // If role assignment fails, the user created just above is still uncommitted and is
            // discarded with the transaction.
            result = await _users.AddToRoleAsync(user, "SuperAdmin");
            if (!result.Succeeded)
            {
                AddIdentityErrors(result);
                return ModelState;
            }

            await transaction.CommitAsync();
            return ModelState;
        }

        /// <summary>
        /// Identity errors carry no property name, so all of them go under General.
        /// </summary>
        private void AddIdentityErrors(IdentityResult result)
        {
            foreach (var error in result.Errors)
                ModelState.AddModelError("General", error.Description);
        }

        /// <summary>
        /// Clears SMTP values when SkipSmtp is set, validates everything, and repeats the license
        /// and directory checks. It then inserts the configuration, the master account and, if
        /// absent, custom settings in one serializable transaction. smtpValidated is taken as
        /// given; no SMTP connection is tried here.
        /// </summary>
        public async Task<SetupResult> CreateConfigurationAsync(SetupConfiguration model, bool smtpValidated)
        {
            ModelState = new SetupResult();
            if (model.SkipSmtp)
            {
                // Clearing happens before Validate so the SMTP annotations see nulls; PEmails is
                // switched off along with them.
                model.SMTPServer = model.SMTPUser = model.SMTPPwd = model.FromEmail = null;
                model.SMTPPort = null;
                model.SMTPTLS = false;
                model.PEmails = false;
            }
            // All annotation errors count here, with no field filter.
            Validate(model);
            if (!await HasCustomerAdministratorAsync())
                ModelState.AddModelError("General", "Create an administrator account before completing setup.");
            if (!model.SkipSmtp)
            {
                ValidateSmtpFields(model);
                if (!smtpValidated)
                    ModelState.AddModelError(nameof(model.SMTPServer), "Validate these SMTP settings before completing setup, or skip email setup.");
            }
            if (string.IsNullOrWhiteSpace(model.ADPwdDecrypted))
                ModelState.AddModelError(nameof(model.ADPwdDecrypted), "Enter the directory service account password.");
            // Remote checks run only after every local check passes, so an invalid form never
            // reaches the license service or the directory.
            if (!ModelState.IsValid)
                return ModelState;

            await ValidateLicenseKey(model.Id, model.UseSystemProxy ? model.ProxyAddress : "");
            ValidateActiveDirectory(model.ADUser, model.ADPwdDecrypted, model.ADDomain, model.NetBiosName, model.FQDN, model.DefaultUserOU);
            // If either remote check failed, the method stops before anything is written.
            if (!ModelState.IsValid)
                return ModelState;

            // Guid.Parse cannot throw here: ValidateLicenseKey added an error for a non-GUID key,
            // and the method returned above. The remaining fixed values are the starting settings
            // for a new portal, and all timestamps use local time.
            var configuration = new PortalConfiguration
            {
                Id = Guid.Parse(model.Id),
                AccountId = model.Account,
                Version = "6.0.0",
                NetBiosName = model.NetBiosName,
                FQDN = model.FQDN,
                Region = model.Region,
                SMTPServer = model.SMTPServer,
                SMTPPort = model.SMTPPort,
                SMTPTLS = model.SMTPTLS,
                SMTPUser = model.SMTPUser,
                SMTPPwdDecrypted = model.SMTPPwdDecrypted,
                RemoteUser = model.RemoteUser,
                RemotePwdDecrypted = model.RemotePwdDecrypted,
                FromEmail = model.FromEmail,
                DefaultUserOU = model.DefaultUserOU,
                ADPwdDecrypted = model.ADPwdDecrypted,
                ADUser = model.ADUser,
                PEmails = model.PEmails,
                Applications = model.Applications,
                AdminGroup = model.AdminGroup,
                RDP = model.RDP,
                DameWare = model.DameWare,
                Reboot = model.Reboot,
                LicenseCount = 1,
                UpdateTime = DateTime.Now,
                CreatedTime = DateTime.Now,
                ExpiryTime = DateTime.Now,
                WorkSpaces = true,
                ASTimeout = 60,
                APIRetry = 5,
                APIJitter = 3000,
                APFrequency = 15,
                isValid = true,
                DisableScheduler = false,
                Forest = false,
                LicenseCheckFailedCount = 0,
                AppStream = false,
                AutoChange = false,
                ActivityReporting = false,
                ServiceUpdateFrequency = 15,
                AutoDelete = false,
                AutoDeleteExcludeNotConnected = false,
                AutoDeleteDays = 28,
                AutoDeleteSafetyDays = 28,
                AutoProvision = false,
                AwsBundles = false,
                CloudPaging = false,
                DynamicApps = false,
                GlobalAST = false,
                HAMaster = false,
                HASql = false,
                HMU = 99,
                LMU = 1,
                HPU = 99,
                LPU = 1,
                HAWeb = false,
                UserRestore = false,
                UserRebuild = false,
                UserMigrate = false,
                UnhealthyReboot = false,
                RetentionDays = 30,
                OnPremise = false,
                MultiAccount = false,
                MultiRegion = false,
                WsusPort = 8530,
                UseSystemProxy = model.UseSystemProxy,
                ProxyAddress = model.ProxyAddress,
                PreferredDomain = model.ADDomain
            };

            await using var db = await _contextFactory.CreateDbContextAsync();
            await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            // Checked inside the transaction, so a portal that is already configured, even by a
            // parallel call, is reported instead of gaining a second configuration row.
            if (await db.PortalConfiguration.AnyAsync())
            {
                ModelState.AddModelError("General", "The portal is already configured. Please sign in.");
                return ModelState;
            }

            db.PortalConfiguration.Add(configuration);
            // The directory service account becomes the master account record, tied to the same
            // account ID.
            var account = new AWSAccount
            {
                Account = model.ADUser,
                PasswordDecrypted = model.ADPwdDecrypted,
                AccountId = model.Account,
                ADIntegrated = true,
                MasterAccount = true,
                DryRun = model.DryRun,
                CostBucket = model.CostBucket,
                CostOptimizer = model.CostOptimizer,
                WorkSpaces = true,
                AppStream = false,
                LogGroup = "/aws/events/WorkSpacesAccessLG"
            };
            db.AWSAccounts.Add(account);
            // Existing custom settings are kept; defaults are added only when none exist.
            var customSettings = await db.CustomSettings.FirstOrDefaultAsync();
            if (customSettings == null)
            {
                customSettings = new CustomSettings
                {
                    PasswordExpiryDays = 7,
                    PasswordExpirySimulate = false,
                    LogLevel = 3,
                    AutoDeleteSimulate = false,
                    GetAlterateEmailFromAD = false,
                    CustomKMSKey = false,
                    DisplayRealName = true,
                    DisplayUsername = true
                };
                db.CustomSettings.Add(customSettings);
            }
            // All inserts are saved in one call and then committed together.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return ModelState;
        }

        /// <summary>
        /// Tries LDAPS on port 636 with Basic auth first, then plain LDAP on 389 with Negotiate. An
        /// error is added to ADUser only if both fail, and it carries the second attempt's message
        /// because the out value is overwritten.
        /// </summary>
        private void ValidateActiveDirectory(string username, string password, string domain, string netbios, string fqdn, string userOu)
        {
            try
            {
                var credentials = new NetworkCredential(username, password, domain);
                var errorMessage = string.Empty;
                if (!TryLdapBind(fqdn, credentials, true, out errorMessage) && !TryLdapBind(fqdn, credentials, false, out errorMessage))
                    ModelState.AddModelError(nameof(SetupConfiguration.ADUser), errorMessage);
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside TryLdapBind, such as while building the
                // credential.
                ModelState.AddModelError(nameof(SetupConfiguration.ADUser), ex.Message);
            }
        }

        /// <summary>
        /// Binds once and disposes the connection. Any exception yields false and a message
        /// labelled LDAPS or LDAP, so no failure escapes this method.
        /// </summary>
        private bool TryLdapBind(string fqdn, NetworkCredential credentials, bool useSsl, out string errorMessage)
        {
            try
            {
                // Each connection attempt is limited to 10 seconds.
                using var connection = new LdapConnection(new LdapDirectoryIdentifier(fqdn, useSsl ? 636 : 389))
                {
                    Credential = credentials,
                    AuthType = useSsl ? AuthType.Basic : AuthType.Negotiate,
                    SessionOptions = { SecureSocketLayer = useSsl },
                    Timeout = TimeSpan.FromSeconds(10)
                };
                connection.Bind();
                errorMessage = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Failed to authenticate using {(useSsl ? "LDAPS" : "LDAP")}: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Adds at most one error. It checks the key format first, then the proxy format, then asks
        /// the licensing service.
        /// </summary>
        private async Task ValidateLicenseKey(string licenseKey, string proxy)
        {
            if (!Guid.TryParse(licenseKey, out var parsedKey))
            {
                ModelState.AddModelError(nameof(SetupConfiguration.Id), "Enter a valid license key.");
                return;
            }
            // Only an absolute URI with an http or https scheme passes. A relative string or any
            // other scheme is rejected before a request is sent.
            if (!string.IsNullOrWhiteSpace(proxy) && (!Uri.TryCreate(proxy, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")))
            {
                ModelState.AddModelError(nameof(SetupConfiguration.ProxyAddress), "Enter a valid HTTP or HTTPS proxy address.");
                return;
            }
            try
            {
                var handler = string.IsNullOrEmpty(proxy)
                    ? new HttpClientHandler()
                    : new HttpClientHandler { Proxy = new WebProxy(proxy), UseProxy = true };
                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(30);
                client.BaseAddress = new Uri($"{AppInfo.LicensingUrl}/api/license/");
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // Sends the parsed GUID in its standard form, with usage=1.
                using var validLicenseResponse = await client.GetAsync($"GetLicenseValid?id={parsedKey}&usage=1");
                if (validLicenseResponse.IsSuccessStatusCode)
                {
                    // The body must be the text true or false. Anything else makes bool.Parse
                    // throw, and that, like a false body or a non-success status, ends in the
                    // single generic error below.
                    if (!bool.Parse(await validLicenseResponse.Content.ReadAsStringAsync())) throw new Exception("Invalid license key");
                }
                else throw new Exception("Request not successful");
            }
            catch (Exception)
            {
                // Every failure, including a request exceeding the 30-second timeout, gives this
                // same message without the exception detail.
                ModelState.AddModelError(nameof(SetupConfiguration.Id), "Unable to validate license key");
            }
        }
    }
}
