/*
 * Decides whether the product's license is usable by comparing two stored check values against the
 * configured license count and expiry, then asking the licensing service for the purchased count
 * and a validity flag. IsLicenseValid drives the flow: it loads the configuration record, calls
 * FetchLicense, and rewrites license fields on that record according to the outcome. A valid,
 * reachable license pushes the expiry a month ahead and clears the failure counter. An unreachable
 * service starts an eight-day grace period counted from the first failure. A check-value mismatch
 * marks the record invalid. On its paths that save, the record is saved through
 * UpdateConfiguration before the result is returned.
 */
using Models;
using Models.Dto;
using Models.Helpers;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Services;

namespace WSM.Helpers
{
    public class LicenseHelper
    {
        /// <summary>
        /// Reads and writes the configuration record that carries every license field used below.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        private readonly ILoggingService _loggingService;
        private readonly IWorkspacesService _workspacesService;

        public LicenseHelper(IConfigurationService configurationService, IWorkspacesService workspacesService, ILoggingService loggingService)
        {
            _configurationService = configurationService;
            _workspacesService = workspacesService;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns true on only two paths: the service was reached and reported a valid license, or
        /// the service was unreachable and the stored expiry still lies in the future.
        /// </summary>
        public async Task<bool> IsLicenseValid()
        {
            var cfg = await _configurationService.GetConfiguration();
            // Taken before any check so it can be reported to the licensing service as the current
            // usage.
            var currentWorkSpacesCount = _workspacesService.GetWorkSpacesCount();

 

            if(cfg == null)
            {
                return false;
            }

 

            // SaltDecrypted must equal LicenseCount as text and HashDecrypted the expiry's day of
            // year; if either is null the comparison is skipped and the code goes straight to the
            // fetch.
            if(cfg.SaltDecrypted != null && cfg.HashDecrypted != null)
            {
 

                // For example, a LicenseCount of 25 requires SaltDecrypted to be "25".
                if (cfg.SaltDecrypted != cfg.LicenseCount.ToString())
                {
                    _loggingService.CreateErrorLog("Check License failed - System Disabled - UserCount manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.CRITICAL);

 

                    // Setting the failure count to 10 and the expiry to yesterday puts the record
                    // in the same state as an exhausted grace period before it is saved.
                    cfg.isValid = false;
                    cfg.UpdateTime = DateTime.Now;
                    cfg.LicenseCheckFailedCount = 10;
                    cfg.ExpiryTime = DateTime.Today.AddDays(-1);
                    await _configurationService.UpdateConfiguration(cfg);
                    return false;
                }

                // For example, an expiry on 1 February has day of year 32, so HashDecrypted must
                // be "32"; only the day is compared, not the year.
                if (cfg.HashDecrypted != cfg.ExpiryTime.DayOfYear.ToString())
                {
                    _loggingService.CreateErrorLog("Check License failed - System Disabled - Expiry Date manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.CRITICAL);

 

                    cfg.isValid = false;
                    cfg.UpdateTime = DateTime.Now;
                    cfg.LicenseCheckFailedCount = 10;
                    cfg.ExpiryTime = DateTime.Today.AddDays(-1);
                    await _configurationService.UpdateConfiguration(cfg);
                    return false;
                }

            }

 

            // FetchLicense catches its own exceptions, so this await returns a result object
            // rather than throwing.
            WorkspacesManagerLicense license = await FetchLicense(cfg.Id.ToString(), currentWorkSpacesCount, cfg.Version);

 

 

            // Both flags are needed: IsValid comes from the validity endpoint, while Connected
            // only reflects that the license request got a success status.
            if (license.IsValid && license.Connected)
            {
                cfg.LicenseCount = license.LicensePurchased;
                cfg.SaltDecrypted = license.LicensePurchased.ToString();
                cfg.isValid = true;
                // The check values are rewritten together with the fields they guard so the
                // comparison at the top passes on the next call; for example, expiry 15 February
                // gives HashDecrypted "46".
                cfg.ExpiryTime = DateTime.Now.AddMonths(1);
                cfg.HashDecrypted = cfg.ExpiryTime.DayOfYear.ToString();
                cfg.UpdateTime = DateTime.Now;
                cfg.LicenseCheckFailedCount = 0;
                await _configurationService.UpdateConfiguration(cfg);
                return true;
            }
            else
            {
                // Unreachable service: fall back on the stored expiry as a grace deadline.
                if (!license.Connected)
                {
                    _loggingService.CreateErrorLog("Check License failed", "WsmController", "CheckLicense", LoggingSeverity.CRITICAL);


                    // First failure after a success (null or 0): the expiry, possibly a month out,
                    // is replaced by now plus eight days, and the hash is updated so the check at
                    // the top still matches.
                    if (cfg.LicenseCheckFailedCount == null || cfg.LicenseCheckFailedCount == 0)
                    {
                        cfg.LicenseCheckFailedCount = 1;
                        cfg.ExpiryTime = DateTime.Now.AddDays(8);
                        cfg.HashDecrypted = cfg.ExpiryTime.DayOfYear.ToString();
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                    }
                    else

                    {
                        // Count failures 
                        cfg.LicenseCheckFailedCount += 1;
                        // Later failures only count up and leave the expiry alone, so the grace
                        // period stays eight days from the first failure.
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);


                        // The counter keeps growing past 10; from then on every failed call adds
                        // this extra log entry.
                        if (cfg.LicenseCheckFailedCount >= 10)
                        {
                            _loggingService.CreateErrorLog("Check License failed - Unable to call home", "WsmController", "CheckLicense", LoggingSeverity.CRITICAL);
                        }


                    }
                    


                    // Grace period over: the record is saved and the call reports the license as
                    // not usable.
                    if (cfg.ExpiryTime <= DateTime.Now)
                    {
                        _loggingService.CreateErrorLog("Check License failed - System Disabled", "WsmController", "CheckLicense", LoggingSeverity.EMERGENCY);
                        cfg.isValid = true;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                        return false;
                    }

                    // Reached only when the expiry is strictly later than now, since the equal
                    // case returned above.
                    if (cfg.ExpiryTime >= DateTime.Now)
                    {
                        cfg.isValid = true;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);

                        if (cfg.LicenseCheckFailedCount >= 10)
                        {
                            _loggingService.CreateErrorLog("Check License failed - System will be disabled (" + cfg.ExpiryTime.ToString() + ")", "WsmController", "CheckLicense", LoggingSeverity.EMERGENCY);
                        }
                        
                        return true;
                    }


                }
                else

                {
                    // Reached when the service answered but reported the license invalid; the
                    // check values are compared again without touching the expiry or the failure
                    // counter.
                    if (cfg.SaltDecrypted != cfg.LicenseCount.ToString())
                    {
                        _loggingService.CreateErrorLog("Check License failed - System Disabled UserCount manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.EMERGENCY);
                        cfg.isValid = false;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                        return false;
                    }

                    if (cfg.HashDecrypted != cfg.ExpiryTime.DayOfYear.ToString())
                    {
                        _loggingService.CreateErrorLog("Check License failed - System Disabled Expiry Date manually changed in DB", "WsmController", "CheckLicense", LoggingSeverity.EMERGENCY);
                        cfg.isValid = false;
                        cfg.UpdateTime = DateTime.Now;
                        await _configurationService.UpdateConfiguration(cfg);
                        return false;
                    }

                }





                // Connected, invalid license and matching check values: returns false without
                // saving the record.
                return false;
            }
        }

        /// <summary>
        /// Starts from a result with IsValid false and fills it from the service responses;
        /// Connected depends only on the getlicense status code.
        /// </summary>
        public async Task<WorkspacesManagerLicense> FetchLicense(string id, int inUse, string version)
        {
            try
            {

                // Read again here only for the proxy settings.
                var cfg = await _configurationService.GetConfiguration();
                string api = AppInfo.LicensingUrl + "/api/license/" ; 

             

                WorkspacesManagerLicense license = new WorkspacesManagerLicense
                {
                    Id = id,
                    LicenseInUse = inUse,
                    IsValid = false
                };
                using (var handler = new HttpClientHandler())
                {
                    // A proxy is used only when enabled and an address is set; otherwise the
                    // handler keeps its default proxy behaviour.
                    if (cfg.UseSystemProxy && !string.IsNullOrEmpty(cfg.ProxyAddress))
                    {
                        handler.Proxy = new Amazon.Runtime.Internal.Util.WebProxy(cfg.ProxyAddress);
                        handler.UseProxy = true;
                    }
                    using HttpClient client = new HttpClient(handler)
                    {
                        BaseAddress = new Uri(api)
                    };
                {


                    client.DefaultRequestHeaders.
                         Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Combine requests
                    var getLicenseTask = client.GetAsync($"getlicense?id={id}");
                    // The three requests run concurrently; SetUsage2 reports usage and version,
                    // and its response is never read.
                    var setUsageTask = client.GetAsync($"SetUsage2?id={id}&usercount={inUse}&version={version}");
                    var validLicenseTask = client.GetAsync($"GetLicenseValid?id={id}&usage={inUse}");

                    // Wait For all tasks to complete
                    await Task.WhenAll(getLicenseTask, setUsageTask, validLicenseTask);

                    // The tasks have already finished after WhenAll, so these awaits just take
                    // their results; a failed request makes WhenAll throw into the catch below.
                    HttpResponseMessage getLicenseResponse = await getLicenseTask;
                    HttpResponseMessage validLicenseResponse = await validLicenseTask;

                    
                    // Deserialize messages
                    if (getLicenseResponse.IsSuccessStatusCode)
                    {
                        // Deserialize the stringify JSON
                        var jsonValue = await getLicenseResponse.Content.ReadAsStringAsync();
                        // The body is a JSON integer, for example "25" becomes 25.
                        license.LicensePurchased = JsonConvert.DeserializeObject<int>(jsonValue);

                        // The validity response's status code is not examined; only its body is
                        // read.
                        var validLicenseString = await validLicenseResponse.Content.ReadAsStringAsync();

                        // Parse the boolean string into an bool.
                        if (bool.TryParse(JsonConvert.DeserializeObject<string>(validLicenseString), out bool isValid))
                        {
                            // The body is expected as a JSON string such as "true"; if it does not
                            // parse as a boolean, IsValid stays false.
                            license.IsValid = isValid;
                        }

                        // Marks the service as reached even when the validity flag could not be
                        // read.
                        license.Connected = true;
                        return (license);
                    }
                    else
                    {
                        // A non-success status is treated like no connection, so IsLicenseValid
                        // counts it as a failed check.
                        license.Connected = false;
                        _loggingService.CreateErrorLog($"Unable to fetch license ({getLicenseResponse.StatusCode})", "WsmController", "FetchLicense", LoggingSeverity.EMERGENCY);
                        return (license);
                    }
                }
                 }
            }
            catch (Exception e)
            {
                // Any exception, such as a network error, yields a disconnected result, which
                // sends the caller into the grace-period path.
                _loggingService.CreateErrorLog("Error getting license", "WsmController", "FetchLicense", LoggingSeverity.EMERGENCY, e);
                return new WorkspacesManagerLicense { Id = id, LicenseInUse = inUse, IsValid = false, Connected = false };
            }
        }

    }
}
