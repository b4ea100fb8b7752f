/*
 * Prices a single AppStream session and totals the same user's priced sessions in a recent window,
 * reading stored session prices through a context created from `_factory`. It also declares the
 * result shapes for a paged crash listing and for a fleet and stack inventory that also collects
 * warnings.
 */
using Amazon.AppStream.Model;
using Fleet = Amazon.AppStream.Model.Fleet;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.ApplicationCrashes;

namespace Services.AmazonWsm
{
    public partial class WorkSpacesApplicationsService
    {
        // Cost of one WorkSpaces Applications session, and of the same user's priced
        // sessions in the same account and region over the last `days` days (7, 14
        // or 30; anything else falls back to 7). Sessions without a price are
        // counted in UnpricedSessions instead of being costed.
        public async Task<ApplicationsUserCost> GetUserCostAsync(AppStreamSession session, int days, CancellationToken ct)
        {
            days = days is 7 or 14 or 30 ? days : 7;

            await using var context = await _factory.CreateDbContextAsync(ct);
            // The hourly rate is the price stored on the session itself.
            decimal? fleetRate = null;
            // A session with an Id of zero or less is not looked up, so its hourly rate and
            // session cost stay null.
            if (session.Id > 0)
            {
                fleetRate = await context.AppStreamSessions.AsNoTracking()
                    .Where(s => s.Id == session.Id && s.Price != null)
                    .Select(s => (decimal?)s.Price.PricePerUnitUsd)
                    .FirstOrDefaultAsync(ct);
            }

            // The window counts today as one of the days. With days = 7, `from` is midnight UTC
            // six days ago, and `until` is now.
            var from = DateTime.UtcNow.Date.AddDays(1 - days);
            var until = DateTime.UtcNow;
            // This query is only composed here. It runs twice below, once for the priced sum and
            // once for the unpriced count.
            var windowSessions = context.AppStreamSessions.AsNoTracking()
                .Where(s => s.Account == session.Account
                            && s.Region == session.Region
                            && s.UserId == session.UserId
                            && s.StartTime >= from
                            && s.StartTime <= until);

            // SumAsync over a nullable selector yields null when no priced rows match, and the `??
            // 0m` turns that into zero.
            return new ApplicationsUserCost
            {
                Session = session,
                Days = days,
                HourlyRateUsd = fleetRate,
                SessionCostUsd = fleetRate == null ? null : fleetRate.Value * (decimal)session.DurationHours,
                UserCostUsd = await windowSessions
                    .Where(s => s.Price != null)
                    .SumAsync(s => (decimal?)((decimal)s.DurationHours * s.Price.PricePerUnitUsd), ct) ?? 0m,
                UnpricedSessions = await windowSessions.CountAsync(s => s.Price == null, ct),
            };
        }
    }

    public class ApplicationsCrashes
    {
        public int Total { get; set; }

        public int Applications { get; set; }

        public long SourceEvents { get; set; }

        public DateTime? LatestUtc { get; set; }

        /// <summary>
        /// The page size is fixed at 10 and cannot be set.
        /// </summary>
        public int PageSize => 10;

        public bool MissingIdentity { get; set; }

        public int Page { get; set; } = 1;

        public List<ApplicationCrashRecord> Incidents { get; set; } = new List<ApplicationCrashRecord>();
    }

    public class ApplicationsInventory
    {
        public DateTime CheckedUtc { get; set; } = DateTime.UtcNow;

        public List<ApplicationFleet> Fleets { get; set; } = new List<ApplicationFleet>();

        public List<ApplicationStack> Stacks { get; set; } = new List<ApplicationStack>();

        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Pairs a fleet with its account, its region and a list of stack name strings.
    /// </summary>
    public record ApplicationFleet(string Account, string Region, Fleet Fleet, List<string> Stacks);

    public record ApplicationStack(string Account, string Region, Stack Stack);
}
