using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm;

namespace Services.Api.PostProcessing
{
    /// <summary>
    /// Enriches activity rows after their insert (queued by ActivityQueueWorker as a Hangfire job):
    /// each row gets the login IP address of the user's WorkSpace and the place that address is
    /// in. Places come from the IP location cache; an address the cache lacks is looked up once
    /// and cached, when geolocation is enabled.
    /// </summary>
    public class ActivityPostProcessor
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly ILoggingService _loggingService;

        public ActivityPostProcessor(
            IDbContextFactory<WsmContext> contextFactory,
            IAmazonCoreService amazonCoreService,
            ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Rows already enriched, unknown ids and users without a WorkSpace login address are left
        /// as they are. A failure is logged and the rows keep what they had.
        /// </summary>
        public async Task ProcessWorkspaceActivityAsync(List<int> activityIds)
        {
            if (activityIds == null || activityIds.Count == 0)
            {
                return;
            }

            try
            {
                await using var db = await _contextFactory.CreateDbContextAsync();

                var activities = await db.Activities
                    .Where(x => activityIds.Contains(x.Id) && x.LoginIpAddress == null)
                    .ToListAsync();
                if (activities.Count == 0)
                {
                    return;
                }

                // The login address of each user's WorkSpace: the most recently connected one
                // when a user has several.
                var usernames = activities.Select(x => x.Username).Where(x => x != null).Distinct().ToList();
                var loginIps = (await db.DirectoryWorkspaces
                        .Where(x => usernames.Contains(x.Username) && x.LoginIpAddress != null && x.LoginIpAddress != "")
                        .Select(x => new { x.Username, x.LoginIpAddress, x.LastConnect })
                        .ToListAsync())
                    .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.LastConnect).First().LoginIpAddress,
                        StringComparer.OrdinalIgnoreCase);

                var ips = loginIps.Values.Distinct().ToList();
                var places = (await db.LocationCaches.Where(x => ips.Contains(x.IpAddress)).ToListAsync())
                    .GroupBy(x => x.IpAddress)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedDate).First());

                var geoLocation = (await db.PortalConfiguration.FirstOrDefaultAsync())?.GeoLocationEnabled ?? false;
                if (geoLocation)
                {
                    foreach (var ip in ips.Where(x => !places.ContainsKey(x)))
                    {
                        var found = await _amazonCoreService.GetCountryFromIPAsync(ip);
                        if (found != null)
                        {
                            db.LocationCaches.Add(found);
                            places[ip] = found;
                        }
                    }
                }

                foreach (var activity in activities)
                {
                    if (activity.Username == null || !loginIps.TryGetValue(activity.Username, out var ip))
                    {
                        continue;
                    }

                    activity.LoginIpAddress = ip;
                    if (places.TryGetValue(ip, out var place))
                    {
                        activity.Location = PlaceName(place);
                    }
                }

                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, nameof(ActivityPostProcessor), nameof(ProcessWorkspaceActivityAsync),
                    LoggingSeverity.Error, ex);
            }
        }

        /// <summary>"City, Region, Country", leaving out the parts the cache has no value for.</summary>
        private static string PlaceName(IpLocationCache place)
        {
            var parts = new[] { place.City, place.Region, place.Country }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }
    }
}
