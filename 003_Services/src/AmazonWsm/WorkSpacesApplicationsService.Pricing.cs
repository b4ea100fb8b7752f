/*
 * Builds a paged AppStream cost report from priced sessions in the WSM database. Each call opens
 * its own no-tracking context, narrows sessions by the optional account, region and date filters,
 * and sums hours and cost for each group key and instance type. Grouping by applications swaps in
 * a join against session apps. The groups are counted first, then only the clamped page is fetched
 * and formatted.
 */
#region

using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Service for retrieving AppStream application session data from the WSM database.
/// </summary>
public partial class WorkSpacesApplicationsService
{
    /// <summary>
    /// Retrieves AppStream pricing data from the database,
    /// with optional filtering and pagination.
    /// </summary>
    /// <param name="request">Pagination settings (page number, records per page).</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<WsmPaginatedResponse<AppStreamPricingDto>> GetAppStreamSessionPricing(PricingRequest request,
        CancellationToken ct)
    {
        // A missing filter acts as an empty one, so no narrowing is applied.
        var filter = request.Filter ?? new PricingFilterRequest();

        await using var db = await _factory.CreateDbContextAsync(ct);

        IQueryable<AppStreamSession> sessionQuery = db.AppStreamSessions.AsNoTracking()
            .Where(s => s.Price != null); // only priced records

        if (!string.IsNullOrWhiteSpace(filter.Account))
            sessionQuery = sessionQuery.Where(s => s.Account == filter.Account);
        if (!string.IsNullOrWhiteSpace(filter.Region))
            sessionQuery = sessionQuery.Where(s => s.Region == filter.Region);
        if (filter.DateFrom.HasValue)
        {
            var from = filter.DateFrom.Value.Date;
            sessionQuery = sessionQuery.Where(s => s.StartTime >= from);
        }

        if (filter.DateTo.HasValue)
        {
            // DateTo covers its whole day. The bound is the midnight after it, used with a strict
            // less-than.
            var until = filter.DateTo.Value.Date.AddDays(1);
            sessionQuery = sessionQuery.Where(s => s.StartTime < until);
        }

        // Fleet keys combine fleet, account and region, so the same fleet name in two accounts
        // stays separate. Any other GroupBy value falls back to the account. The non-null price
        // filter above backs the Price! access.
        var projected = sessionQuery.Select(s => new
        {
            GroupValue = filter.GroupBy == PricingGroupBy.Region ? s.Region
                : filter.GroupBy == PricingGroupBy.Fleet ? s.FleetName + " / " + s.Account + " / " + s.Region
                : filter.GroupBy == PricingGroupBy.User ? s.UserId
                : s.Account,
            s.InstanceType,
            Hours = s.DurationHours,
            Cost = (decimal)s.DurationHours * s.Price!.PricePerUnitUsd
        });

        if (filter.GroupBy == PricingGroupBy.Apps)
        {
            var apps = db.AppStreamApps.AsNoTracking()
                .Select(app => new { app.user_session_id, app.application_name }).Distinct();

            // Replaces the projection with a left join on distinct session/app pairs. A session
            // with two apps adds its full hours and cost to each app, and a session with none
            // lands under Unassigned.
            projected = from session in sessionQuery
                join app in apps on session.SessionId equals app.user_session_id into matching
                from app in matching.DefaultIfEmpty()
                select new
                {
                    GroupValue = app.application_name ?? "Unassigned",
                    session.InstanceType,
                    Hours = session.DurationHours,
                    Cost = (decimal)session.DurationHours * session.Price!.PricePerUnitUsd
                };
        }

        // ---- Grouped result ----
        var grouped = projected.GroupBy(x => new { x.GroupValue, x.InstanceType })
            .Select(g => new
            {
                g.Key.GroupValue,
                g.Key.InstanceType,
                Hours = g.Sum(x => x.Hours),
                Cost = g.Sum(x => x.Cost)
            });

        // This counts report rows (groups), not sessions.
        var totalCount = await grouped.CountAsync(ct);
        var ps = Math.Clamp(request.RecordsDisplayed, 1, 500);
        // The page number is clamped to the last page: 1201 rows at 500 per page give 3 pages, so
        // page 9 becomes 3. An empty result still gives page 1.
        var pn = Math.Clamp(request.PageNumber, 1, Math.Max(1, (int)Math.Ceiling(totalCount / (double)ps)));

        // Both key parts are unique per group, so this ordering keeps Skip and Take stable.
        var page = await grouped
            .OrderBy(x => x.GroupValue)
            .ThenBy(x => x.InstanceType)
            .Skip((pn - 1) * ps)
            .Take(ps)
            .ToListAsync(ct);

        // Cost uses the invariant culture, so 1234.5 becomes $1,234.50 USD.
        return new WsmPaginatedResponse<AppStreamPricingDto>
        {
            TotalRecords = totalCount,
            PageNumber = pn,
            RecordsDisplayed = ps,
            Result = page.Select(x => new AppStreamPricingDto
            {
                GroupBy = x.GroupValue,
                InstanceType = x.InstanceType,
                Hours = x.Hours.ToString("N2"),
                Cost = "$" + x.Cost.ToString("N2", CultureInfo.InvariantCulture) + " USD"
            }).ToList()
        };
    }
}
