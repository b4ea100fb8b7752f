/*
 * Builds a month's cost overview for every workspace pool. Non-BYOL "User Fee" and "Stopped
 * Instance" price rows are loaded first. A database projection then totals each pool's sessions
 * for the month. Next, each pool is matched to its prices by bundle and charged for stopped hours
 * taken from its history.
 */
using Amazon.EC2.Model;
using Amazon.WorkSpacesWeb.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Logging;
using Models;
using Models.Dto;
using Models.Pools;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Amazon.S3.Util.S3EventNotification;

namespace Services
{
    public partial class WorkspacesPooledService : IWorkspacesPooledService
    {
        private async Task<WorkspacesPoolsOverview> GetPoolsOverview(short month, int year)
        {
            // For February 2024, start is 1 Feb and end is 29 Feb, both at midnight.
            DateTime start = new DateTime(year, month, 1);
            DateTime end = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            using (var context = _contextFactory.CreateDbContext())
            {
                // Both price lists are read into memory once, so the per-pool lookups below make
                // no further database queries.
                var priceListUserFee = context.WorkSpacePricing.Where(x => x.Byol == false && x.BundleName == "User Fee").ToList(); //this is linked to bundle type with name User Fee
                var priceStoppedListFee = context.WorkSpacePricing.Where(x => x.Byol == false && x.BundleName == "Stopped Instance").ToList(); //this is linked to bundle type with name Stopped Instance

                // Sessions are matched by the month and year of StartTime, and a session with no
                // price adds 0 to cost. The RDS count only counts distinct users on non-BYOL
                // prices. MonthHoursTotal is days × 24 × ActualUserSessions, e.g. 30 × 24 × 5 =
                // 3600.
                var response = await context.WorkspacePools.Select(x => new WorkspacePoolDto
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
                    HourlyCostTotal = x.Sessions.Where(session => session.StartTime.Month == month && session.StartTime.Year == year).Sum(session => (session.Price != null ? session.Price.PricePerUnit : 0m) * (Decimal)session.DurationHours),
                    RdsCountTotal = (double)x.Sessions.Where(session => session.Price != null && !session.Price.Byol && session.StartTime.Month == month && session.StartTime.Year == year).Select(session => session.UserId).Distinct().Count(),
                    UserHoursTotal = x.Sessions.Where(session => session.StartTime.Month == month && session.StartTime.Year == year).Sum(session => session.DurationHours),
                    MonthHoursTotal = (double)(DateTime.DaysInMonth(year, month) * 24 * x.ActualUserSessions)
                }).ToListAsync();

                foreach (var pool in response)
                {
                    // The first price row with the pool's bundle is used, or 0 if none matches.
                    pool.RdsPrice = priceListUserFee.FirstOrDefault(x => x.BundleId == pool.BundleId)?.PricePerUnit ?? 0;

                    // History is fetched one pool after another, while the context is still open.
                    var poolHistory = await GetPoolHistory(pool.Id, start, end);
                    var stoppedByDay = new StoppedInstanceCalculation().CalculateStoppedInstanceHoursPerDay(poolHistory);

                    pool.StoppedInstancePrice = priceStoppedListFee.FirstOrDefault(x => x.BundleId == pool.BundleId)?.PricePerUnit ?? 0;
                    // Daily stopped hours are summed and then priced, e.g. 10 + 6 hours at 0.5
                    // gives 8.
                    pool.StoppedInstanceCostTotal = stoppedByDay.Sum(x => x.Value) * pool.StoppedInstancePrice;
                }

                // The overview always returns an empty session list.
                return new WorkspacesPoolsOverview { WorkspacesPools = response, WorkspacePoolSessions = new List<Amazon.WorkSpaces.Model.WorkspacesPoolSession>() };
            }
        }
    }
}
