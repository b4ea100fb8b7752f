/*
 * Builds a cost summary for one pool for a given month. It loads the non-BYOL "User Fee" and
 * "Stopped Instance" price rows, then runs one query that projects the pool with session totals
 * limited to that year and month. It then attaches the two prices that match the pool's BundleId,
 * and returns null when no pool has the given Id.
 */
using Microsoft.EntityFrameworkCore;
using Models.Dto;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Services
{
    public partial class WorkspacesPooledService : IWorkspacesPooledService
    {
        /// <summary>
        /// poolId is compared with the Id column, not PoolId.
        /// </summary>
        public async Task<Models.Dto.WorkspacePoolDto?> GetSpecificWorkspacePoolFromWeb(int poolId, int year, int month)
        {
            using var context = _contextFactory.CreateDbContext();
            // Only non-BYOL rows; the pool's bundle picks one below by BundleId, the first match
            // winning.
            var rdsList = context.WorkSpacePricing.Where(x => !x.Byol && x.BundleName == "User Fee").ToList();
            var stoppedInstanceList = context.WorkSpacePricing.Where(x => !x.Byol && x.BundleName == "Stopped Instance").ToList();

           // Sessions without a Price add 0 to HourlyCostTotal but still count in UserHoursTotal.
           // MonthHoursTotal is days × 24 × ActualUserSessions, so February 2024 with 3 sessions
           // gives 29 × 24 × 3 = 2088.
           var result = await context.WorkspacePools.Select(x => new WorkspacePoolDto
           {
               PoolId = x.PoolId,
               Id = x.Id,
               PoolName = x.PoolName,
               Region = x.Region,
               Account = x.Account,
               State = x.State,
               BundleId = x.BundleId,
               ActiveUserSessions = x.ActiveUserSessions,
               ActualUserSessions = x.ActualUserSessions,
               AvailableUserSessions = x.AvailableUserSessions,
               DesiredUserSessions = x.DesiredUserSessions,
               HourlyCostTotal = x.Sessions.Where(session => session.StartTime.Month == month && session.StartTime.Year == year).Sum(session => (session.Price != null ? session.Price.PricePerUnit : 0) * (decimal)session.DurationHours),
               RdsCountTotal = (double)(x.Sessions.Where(session => session.Price != null && !session.Price.Byol && session.StartTime.Month == month && session.StartTime.Year == year).Select(session => session.UserId).Distinct().Count()),
               UserHoursTotal = x.Sessions.Where(session => session.StartTime.Month == month && session.StartTime.Year == year).Sum(session => session.DurationHours),
               MonthHoursTotal = Convert.ToDouble(DateTime.DaysInMonth(year, month) * 24 * x.ActualUserSessions)
           }).FirstOrDefaultAsync(x => x.Id == poolId);

            if (result != null){
                // A bundle with no matching price row gets a price of 0 rather than null.
                result.RdsPrice = rdsList.FirstOrDefault(x => x.BundleId == result.BundleId)?.PricePerUnit ?? 0;
                result.StoppedInstancePrice = stoppedInstanceList.FirstOrDefault(x => x.BundleId == result.BundleId)?.PricePerUnit ?? 0;
            }

            return result;
        }
    }
}
