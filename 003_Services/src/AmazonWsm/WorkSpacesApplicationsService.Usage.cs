/*
 * Builds one page of a per-application focus-time ranking from the given usage rows, plus totals,
 * session and user counts, and the latest receipt time across all rows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Models;

namespace Services.AmazonWsm;

public partial class WorkSpacesApplicationsService
{
    /// <summary>
    /// Paged usage ranking per application, with totals taken over all of the given rows.
    /// </summary>
    private static async Task<ApplicationsUsageSummary> GetApplicationUsageAsync(IQueryable<UsageRow> rows, int page, int pageSize, CancellationToken ct)
    {
        // Deferred query: each application's seconds and distinct users are computed by the
        // database when counted and when paged.
        var ranked = rows.GroupBy(r => r.ProcessName)
            .Select(g => new ApplicationUsageRanking
            {
                ProcessName = g.Key,
                FocusSeconds = g.Sum(r => r.FocusSeconds),
                Users = g.Select(r => r.Username).Distinct().Count(),
            });

        var totalApplications = await ranked.CountAsync(ct);
        // Clamps the page into range: 45 applications at 20 per page allow pages 1 to 3, so page 5
        // becomes 3; with no applications page is 1.
        page = Math.Clamp(page, 1, Math.Max(1, (int)Math.Ceiling(totalApplications / (double)pageSize)));

        var summary = new ApplicationsUsageSummary
        {
            Applications = totalApplications,
            Page = page,
            PageSize = pageSize,
        };

        // The nullable cast makes an empty set sum to null, which becomes 0.
        summary.FocusSeconds = (await rows.SumAsync(r => (decimal?)r.FocusSeconds, ct)).GetValueOrDefault();
        summary.Users = await rows.Select(r => r.Username).Distinct().CountAsync(ct);
        // A session id seen under two accounts or regions counts twice.
        summary.Sessions = await rows.Select(r => new { r.Account, r.Region, r.SessionId }).Distinct().CountAsync(ct);
        summary.LastReceivedUtc = await rows.MaxAsync(r => (DateTime?)r.ReceivedUtc, ct);

        // Ordering ties by name keeps pages stable, so no application repeats or drops between
        // pages.
        summary.TopApplications = await ranked.OrderByDescending(r => r.FocusSeconds).ThenBy(r => r.ProcessName)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        // Share is against all rows, not this page: 30 of 120 seconds gives 25.
        foreach (var a in summary.TopApplications)
            a.SharePercent = summary.FocusSeconds > 0 ? a.FocusSeconds / summary.FocusSeconds * 100m : 0m;

        return summary;
    }
} // class WorkSpacesApplicationsService
