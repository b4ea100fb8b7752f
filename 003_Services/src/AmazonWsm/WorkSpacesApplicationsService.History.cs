/*
 * Builds one page of application session history for a rolling 7, 14 or 30 day window, plus
 * totals, sessions per day and the ten users with most hours. It opens its own context from the
 * factory, takes the filtered query from HistoryQuery and runs each figure as a separate query on
 * it.
 */
using ClosedXML.Excel;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Services.AmazonWsm
{
    public partial class WorkSpacesApplicationsService
    {
        public async Task<ApplicationsHistory> GetHistoryAsync(int days, int page, string search, string account, string region, string fleet, string userId, CancellationToken ct)
        {
            // Any other window falls back to 7 days.
            days = days == 7 || days == 14 || days == 30 ? days : 7;
            page = Math.Max(1, page);
            var endOn = DateTime.UtcNow;
            // The window starts at midnight, so with days = 7 it covers today and the six days
            // before.
            var startOn = endOn.Date.AddDays(1 - days);
            await using var ctx = await _factory.CreateDbContextAsync(ct);
            search = search?.Trim();
            var query = HistoryQuery(ctx, startOn, endOn, search, account, region, fleet, userId);
            var total = await query.CountAsync(ct);
            // Clamps to the last 25-row page: 60 rows give 3 pages, so page 9 becomes 3; no rows
            // give page 1.
            page = Math.Min(page, Math.Max(1, (int)Math.Ceiling(total / 25.0)));
            var result = new ApplicationsHistory { Days = days, Page = page, Search = search, Account = account, Region = region, Fleet = fleet, UserId = userId, Total = total };
            result.Users = await query.Select(s => s.UserId).Distinct().CountAsync(ct);
            // The nullable cast lets a sum over no rows come back null, which becomes 0.
            result.Hours = await query.SumAsync(s => (double?)s.DurationHours, ct) ?? 0;
            // Id breaks ties on equal start times so paging stays stable.
            result.Sessions = await query.OrderByDescending(s => s.StartTime).ThenByDescending(s => s.Id)
            .Skip((page - 1) * 25).Take(25).ToListAsync(ct);
            result.Daily = await query.GroupBy(s => s.StartTime.Date)
            .Select(g => new ApplicationDailyUsage { Date = g.Key, Sessions = g.Count() })
            .OrderBy(x => x.Date).ToListAsync(ct);
            result.TopUsers = await query.GroupBy(s => s.UserId)
            .Select(g => new ApplicationUserUsage { UserId = g.Key, Sessions = g.Count(), Hours = g.Sum(s => s.DurationHours) })
            .OrderByDescending(x => x.Hours).Take(10).ToListAsync(ct);
            return result;
        }
    }
}
