/*
 * Builds a monthly usage report for one pool. It totals each user's session hours and session
 * cost, and attaches the region's user fee unless any of that user's sessions used
 * bring-your-own-license pricing.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Models;
using Models.Dto;
using Newtonsoft.Json;

namespace Services
{
    public partial class WorkspacesPooledService : IWorkspacesPooledService
    {
        /// <summary>
        /// One row is produced per distinct pair of user and AwsPoolId among the month's sessions
        /// for this pool.
        /// </summary>
        public async Task<List<WorkSpacePoolUserSessionUsuage>> GetDetailedPoolUsageAsync(
            int poolId, int year, int month)
        {
            using var db = _contextFactory.CreateDbContext();

            // Resolve pool's region so we use the correct regional pricing
            var pool = await db.WorkspacePools.FirstOrDefaultAsync(x => x.Id == poolId);

            // Get RDS price with pool's region
            var rdsPrice = await db.WorkSpacePricing.FirstOrDefaultAsync(x =>
                !x.Byol &&
                x.BundleName == "User Fee" &&
                x.Region == pool!.Region);

            // With no matching pricing row, the fee falls back to zero, so users without BYOL
            // sessions also show zero.
            var rdsPricePerUnit = rdsPrice?.PricePerUnit ?? 0m;

            // Only StartTime is checked, so a session counts in the month it began. Example: three
            // 2-hour sessions at 1.5 per unit give TotalDuration 6 and TotalPrice 9.
            var result = await db.WorkspacesPoolSessions
                .Where(x => x.StartTime.Year == year
                         && x.StartTime.Month == month
                         && x.PoolId == poolId)
                .GroupBy(x => new { x.UserId, x.AwsPoolId })
                .Select(x => new WorkSpacePoolUserSessionUsuage
                {
                    UserId = x.Key.UserId,
                    PoolId = x.Key.AwsPoolId,
                    TotalDuration = x.Sum(y => y.DurationHours),
                    TotalPrice = x.Sum(y => y.Price.PricePerUnit * (decimal)y.DurationHours),
                    // BYOL detection
                    RdsPrice = x.Any(y => y.Price.Byol) ? 0m : rdsPricePerUnit
                })
                .ToListAsync();

            return result;
        }
    }
}
