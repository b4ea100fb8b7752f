/*
 * Works out UTC cost totals for priced sessions started today, in the last seven days and in the
 * current month, and counts sessions that have no price. One query starts at the earlier of the
 * week and month starts, and each total narrows it further.
 */
using Microsoft.EntityFrameworkCore;
using Models;

namespace Services.AmazonWsm;

public partial class WorkSpacesApplicationsService
{
    public async Task<ApplicationsCosts> GetCostsAsync(CancellationToken ct = default)
    {
        var today = DateTime.UtcNow.Date;
        var week = today.AddDays(-6);
        var month = new DateTime(today.Year, today.Month, 1);
        // On the 3rd, the week start falls in the previous month, so it is earlier; on the 20th,
        // the month start is earlier.
        var from = week < month ? week : month;
        var until = DateTime.UtcNow;

        await using var db = await _factory.CreateDbContextAsync(ct);

        var costs = db.AppStreamSessions.AsNoTracking()
            .Where(s => s.StartTime >= from && s.StartTime <= until);

        var priced = costs.Where(s => s.Price != null);

        var result = new ApplicationsCosts
        {
            Today = today,
            TodayUsd = await priced
                .Where(s => s.StartTime >= today)
                .SumAsync(s => (decimal?)(((decimal)s.DurationHours!) * s.Price!.PricePerUnitUsd), ct) ?? 0,
            WeekUsd = await priced
                .Where(s => s.StartTime >= week)
                .SumAsync(s => (decimal?)(((decimal)s.DurationHours!) * s.Price!.PricePerUnitUsd), ct) ?? 0,
            MonthUsd = await priced
                .Where(s => s.StartTime >= month)
                .SumAsync(s => (decimal?)(((decimal)s.DurationHours!) * s.Price!.PricePerUnitUsd), ct) ?? 0,
            UnpricedSessions = await costs.CountAsync(s => s.Price == null, ct)
        };

        return result;
    }
}
