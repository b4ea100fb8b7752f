/*
 * Shared controller logic that requires a signed-in user and, before each action outside the
 * configuration and license controllers, confirms the licence, caching a valid result for an hour.
 * It reads its services from one injected bundle. It offers helpers that read the user's id and
 * admin role, report portal configuration flags, and fill in missing version, AWS region and
 * account details. It also queries the licensing web service through the configured proxy,
 * collects model-state errors and appends diagnostic text files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Models;
using Models.Dto;
using Models.Exceptions;
using Models.Helpers;
using Services;
using System.Net;
using WSM.Helpers;
using Amazon;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.IO;

namespace WSM.Controllers
{
    /// <summary>
    /// With no policy named, the default authorization policy applies.
    /// </summary>
    [Authorize()]
    public class WsmController : Controller
    {
        private readonly IConfigurationService _configurationService;
        private readonly IUserService _userService;
        private readonly ILoggingService _loggingService;
        private readonly IWorkspacesService _workspacesService;
        private readonly IMemoryCache _cache;

        public WsmController(IServiceBundle serviceBundle)
        {
            _configurationService = serviceBundle.ConfigurationService;
            _userService = serviceBundle.UserService;
            _loggingService = serviceBundle.LoggingService;
            _workspacesService = serviceBundle.WorkspacesService;
            _cache = serviceBundle.Cache;
        }

        #region Authentication / Authorization

        /// <summary>
        /// Null when the user has no NameIdentifier claim.
        /// </summary>
        public string UserId
        {
            get
            {
                ClaimsIdentity identity = (ClaimsIdentity)User.Identity;
                return identity.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            }
        }

        /// <summary>
        /// Roles come from the user service, not the claims, and must equal "SuperAdmin" exactly;
        /// Guid.Parse throws when UserId is null or not a GUID.
        /// </summary>
        public bool IsAdmin
        {
            get
            {
                string[] acceptedRoles = new string[] { "SuperAdmin"};
                List<string> roles = _userService.GetRoles(Guid.Parse(UserId));
                return roles.Any(x => acceptedRoles.Any(y => x == y));
            }
        }

        #endregion

        #region Custom Startup

        public async Task<bool> IsSelfServiceDisabled()
        {
            PortalConfiguration setup = await _configurationService.GetConfiguration();
            // A missing configuration counts as self-service enabled.
            return setup != null && setup.DisableSelfService;
        }

        /// <summary>
        /// Returns false only when no configuration exists. Otherwise it brings the stored version,
        /// region and account id up to date, saving after each change, and returns true unless the
        /// account step throws.
        /// </summary>
        public async Task<bool> IsSetup()
        {
            PortalConfiguration setup = await _configurationService.GetConfiguration();
            if (setup == null)
            {
                return false;
            }

            // Update Version Number
            if (string.IsNullOrEmpty(setup.Version) || setup.Version != AppInfo.Version)
            {
                setup.Version = AppInfo.Version;
                await _configurationService.UpdateConfiguration(setup);
            }

            // Update Region
            if (!setup.OnPremise && string.IsNullOrEmpty(setup.Region))
            {
                try
                {
                    AmazonSecurityTokenServiceClient stsClient = new AmazonSecurityTokenServiceClient();

                    string region = stsClient.Config.RegionEndpoint.SystemName;
                    setup.Region = region;
                    await _configurationService.UpdateConfiguration(setup);
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog(ex.Message, "WsmController", "IsSetup", LoggingSeverity.High);
                }
            }

            // Configure Account ID
            if (string.IsNullOrEmpty(setup.AccountId))
            {
                try
                {
                    if (!setup.OnPremise)
                    {
                        AmazonSecurityTokenServiceConfig config = new AmazonSecurityTokenServiceConfig
                        {
                            MaxErrorRetry = 3
                        };

                        AmazonSecurityTokenServiceClient client = new AmazonSecurityTokenServiceClient(config);
                        GetCallerIdentityRequest request = new GetCallerIdentityRequest();
                        GetCallerIdentityResponse account = await client.GetCallerIdentityAsync(request);

                        setup.AccountId = account.Account;
                        await _configurationService.UpdateConfiguration(setup);

                        // The master account row is added only when no row for this account id
                        // exists, so repeated setup does not duplicate it.
                        AWSAccount existing = _configurationService.GetAwsAccount(account.Account);
                        if (existing == null)
                        {
                            AWSAccount master = new AWSAccount()
                            {
                                AccountId = account.Account,
                                MasterAccount = true,
                                Account = account.Account,
                                ADIntegrated = true,
                                WorkSpaces = setup.WorkSpaces,
                                AppStream = setup.AppStream,
                                AppStreamBucket = setup.AppStreamBucket
                            };

                            await _configurationService.AddAwsAccount(master);
                        }

                        _configurationService.UpdateAccountId(account.Account);
                    }
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog($"Server has no AWS access to EC2 Meta Data. Check if on Premise - {e.Message} - {DateTime.Now}", "WsmController", "IsSetup", LoggingSeverity.Medium);
                    throw new CustomException("System has no Access to EC2 Meta Data", "This error will occur if the system is being hosted on an onPremise Webserver or if a proxy is in use preventing access to the EC2 metadata on the localhost");
                }
            }


            return true;
        }

        /// <summary>
        /// A missing settings row or any exception reads as false.
        /// </summary>
        public async Task<bool> IsMRR()
        {
            try
            {
                CustomSettings mrrSetup = await _configurationService.GetCustomSettings();
                if (mrrSetup == null)
                {
                    return false;
                }

                return mrrSetup.MMR;
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "WsmController", "IsMRR", LoggingSeverity.Medium);
                return false;
            }
        }

        public async Task<bool> IsApps()
        {
            try
            {
                PortalConfiguration appsSetup = await _configurationService.GetConfiguration();

                // Applications is nullable; null reads as false.
                if (appsSetup?.Applications != null)
                {
                    return (bool)appsSetup?.Applications;
                }

                return false;
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "WsmController", "IsApps", LoggingSeverity.Medium);
                return false;
            }
        }

        /// <summary>
        /// Only a valid result is cached, for one hour, so an invalid licence is rechecked on every
        /// call; a licence found valid at 10:00 is not checked again until 11:00.
        /// </summary>
        public async Task<bool> CheckLicense()
        {
            const string cacheKey = "WSMLicense";

            if (_cache.TryGetValue(cacheKey, out bool isValid) && isValid)
            {
                return true;
            }

            // On a cache miss the licence is checked afresh through LicenseHelper, using the
            // configuration, workspaces and logging services.
            LicenseHelper helper = new LicenseHelper(_configurationService, _workspacesService, _loggingService);

            if (await helper.IsLicenseValid())
            {
                _cache.Set(cacheKey, true, TimeSpan.FromHours(1));
                return true;
            }
            else
            {
                return false;
            }
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            string[] excludedControllers = new string[] { "configuration", "license" };

            // Lowercasing makes the exclusion case-insensitive; a missing controller value gives
            // null, which matches nothing.
            string controllerName = context.RouteData.Values["controller"]?.ToString()?.ToLower();

            if (excludedControllers.Contains(controllerName))
            {
                await next();
                return;
            }

            // The licence check runs only for authenticated users; anonymous requests go on to the
            // action unchecked here.
            if (User.Identity.IsAuthenticated)
            {
                if (!await CheckLicense())
                {
                    // Setting Result without calling next skips the action, and because the
                    // license controller is excluded above, the redirect does not loop.
                    context.Result = new RedirectResult(Url.Action("Invalid", "License"));
                    return;
                }
            }

            await next();
        }

        /// <summary>
        /// Returns an empty SystemInformation when the call fails or throws; the proxy at
        /// ProxyAddress is used only when UseSystemProxy is true.
        /// </summary>
        public async Task<SystemInformation> GetLatestVersion()
        {
            string baseUrl = AppInfo.LicensingUrl + "/api/license/";
            SystemInformation systemInformation = new SystemInformation();

            PortalConfiguration setup = await _configurationService.GetConfiguration();

            HttpClientHandler clientHandler = new HttpClientHandler()
            {
                Proxy = new WebProxy(setup.ProxyAddress),
                UseProxy = setup.UseSystemProxy,
            };

            using (HttpClient Client = new HttpClient(clientHandler))
            {
                try
                {
                    // The base address ends in a slash, so the relative "getversion" is appended
                    // to it rather than replacing its last segment.
                    Client.BaseAddress = new Uri(baseUrl);
                    Client.DefaultRequestHeaders.Clear();
                    Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // NEW REQUEST
                    var getLicenseResponse = await Client.GetAsync($"getversion");
                    if (getLicenseResponse.IsSuccessStatusCode)
                    {
                        string uriResponse = getLicenseResponse.Content.ReadAsStringAsync().Result;
                        systemInformation = JsonConvert.DeserializeObject<SystemInformation>(uriResponse);
                    }

                    // A non-success status returns the empty object without logging.
                    return systemInformation;
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog($"Error gettings version - {ex.Message} - {DateTime.Now}", "WsmController", "GetVersion", LoggingSeverity.Medium, ex);
                }

                return systemInformation;
            }
        }

        /// <summary>
        /// This makes two requests and catches no exceptions. LicensePurchased, IsValid and Connected are
        /// set only when the first request succeeds.
        /// </summary>
        public async Task<WorkspacesManagerLicense> GetLicense(string id, int inUse, string version)
        {
            PortalConfiguration setup = await _configurationService.GetConfiguration();
            string baseUrl = AppInfo.LicensingUrl + "/api/license/";

            WorkspacesManagerLicense licenseInformation = new WorkspacesManagerLicense() { Id = id, LicenseInUse = inUse };

            HttpClientHandler clientHandler = new HttpClientHandler()
            {
                Proxy = new WebProxy(setup.ProxyAddress),
                UseProxy = setup.UseSystemProxy,
            };

            using (HttpClient Client = new HttpClient(clientHandler))
            {
                Client.BaseAddress = new Uri(baseUrl);
                Client.DefaultRequestHeaders.Clear();
                Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // NEW REQUEST
                var getLicenseResponse = await Client.GetAsync($"getlicense?id={id}");

                var licenseValidResponse = await Client.GetAsync($"GetLicenseValid?id={id}&usage={inUse}");

                if (getLicenseResponse.IsSuccessStatusCode)
                {
                    // Applications
                    string licenseResponse = getLicenseResponse.Content.ReadAsStringAsync().Result;
                    // The purchase body must be a JSON integer, for example 50.
                    int purchased = JsonConvert.DeserializeObject<int>(licenseResponse);
                    licenseInformation.LicensePurchased = purchased;

                    // Validation
                    string uriResponse = licenseValidResponse.Content.ReadAsStringAsync().Result;
                    // The validity body must be a JSON string: "\"true\"" deserializes to "true"
                    // and parses to true, and any text other than true or false makes bool.Parse
                    // throw.
                    string valid = JsonConvert.DeserializeObject<string>(uriResponse);
                    licenseInformation.IsValid = bool.Parse(valid);
                    licenseInformation.Connected = true;
                }
                else
                {
                    // Only the first response's status is logged, and the licence comes back with
                    // just Id and LicenseInUse set.
                    _loggingService.CreateErrorLog($"Error getting licnse - {getLicenseResponse.StatusCode} - {DateTime.Now}", "WsmController", "GetLicense", LoggingSeverity.High);
                }

                return licenseInformation;
            }
        }

        /// <summary>
        /// Flattens the errors of every model-state entry into one list of messages, empty when
        /// there are none.
        /// </summary>
        protected List<string> ModelStateErrors()
        {
            List<string> errors = this.ModelState.Values.SelectMany(m => m.Errors)
                                             .Select(e => e.ErrorMessage)
                                             .ToList();

            return errors;
        }


        /// <summary>
        /// Writes to BaseDirectory\Diagnostics\file\method\yyyy-MM-dd\HH-mm-ss_requestId.txt, a
        /// path built from logStart, so calls sharing a requestId and logStart land in one file;
        /// logStart 14:05:09 with requestId abc gives 14-05-09_abc.txt. Every error is swallowed,
        /// so logging never disturbs the caller.
        /// </summary>
        public void DiagnosticLog(string requestId, DateTime logStart, string file, string method, string log)
        {
            try
            {
                string logDirectory = (AppDomain.CurrentDomain.BaseDirectory) + @"\Diagnostics\" + file + @"\" + method + @"\" + logStart.ToString("yyyy-MM-dd");
                string logFile = logDirectory + @"\" + logStart.ToString("HH-mm-ss") + "_" + requestId + @".txt";

                if (!System.IO.Directory.Exists(logDirectory))
                {
                    System.IO.Directory.CreateDirectory(logDirectory);
                }

                // The first write creates the file and later writes append. Each line is stamped
                // with the current time to the millisecond, not with logStart.
                if (!System.IO.File.Exists(logFile))
                {
                    using (StreamWriter sw = System.IO.File.CreateText(logFile))
                    {
                        sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " - " + log);
                    }
                }
                else
                {
                    using (StreamWriter sw = System.IO.File.AppendText(logFile))
                    {
                        sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " - " + log);
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
