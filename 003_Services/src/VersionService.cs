/*
 * Fetches the latest version information from the licensing server's getversion endpoint and keeps
 * it in the memory cache for six hours. A cached value is returned at once. Otherwise the
 * configuration supplies proxy settings, a GET request is made and the JSON body is deserialized.
 * Any exception is logged, and the result held at that point is cached and returned.
 */
using Microsoft.Extensions.Caching.Memory;
using Models;
using Models.Dto;
using Models.Helpers;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Services
{
    /// <summary>
    /// Version Service Class
    /// </summary>
    public class VersionService : IVersionService
    {
        private readonly IMemoryCache _cache;

        private readonly IConfigurationService _configurationService;

        private readonly ILoggingService _loggingService;

        private const string CacheKey = "WSM_LATEST_VERSION";

        public VersionService(IMemoryCache cache, IConfigurationService configurationService, ILoggingService loggingService)
        {
            _cache = cache;
            _configurationService = configurationService;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Get Latest Version
        /// </summary>
        /// <returns><see cref="SystemInformation"/></returns>
        public async Task<SystemInformation> GetLatestVersionAsync()
        {
            if (_cache.TryGetValue(CacheKey, out SystemInformation cachedVersion))
            {
                return cachedVersion;
            }

            // Starts as an empty instance so a non-null value is still returned and cached when
            // the request throws or gets a non-success status.
            var systemInformation = new SystemInformation();

            try
            {
                var config = await _configurationService.GetConfiguration();
                // Proxy is null when no ProxyAddress is set, and UseProxy follows the
                // configuration flag, so an address is only used when that flag is true.
                var handler = new HttpClientHandler
                {
                    Proxy = string.IsNullOrWhiteSpace(config.ProxyAddress) ? null : new System.Net.WebProxy(config.ProxyAddress),
                    UseProxy = config.UseSystemProxy
                };
                // The trailing slash lets the relative "getversion" resolve to
                // .../api/license/getversion.
                using var client = new HttpClient(handler) { BaseAddress = new Uri(AppInfo.LicensingUrl + "/api/license/") };
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using HttpResponseMessage response = await client.GetAsync("getversion");

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    // A "null" JSON body deserializes to null and falls back to an empty instance.
                    systemInformation = JsonConvert.DeserializeObject<SystemInformation>(json) ?? new SystemInformation();
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error getting version - {ex.Message} - {DateTime.Now}", "VersionService", nameof(GetLatestVersionAsync), LoggingSeverity.Critical, ex);
            }

            // Runs after both success and failure, so an empty result is also served from the
            // cache for six hours.
            _cache.Set(CacheKey, systemInformation, TimeSpan.FromHours(6));
            return systemInformation;
        }
    }
}
