/*
 * Reads application crash records and session health from a database created through a context
 * factory. GetCrashesAsync builds a UTC window for one session, counts and pages the crashes
 * inside it, and leaves out crashes that another matching session also covers.
 * GetPoorHealthSessionIdsAsync picks sessions with a low health index. Each method creates and
 * disposes its own context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Models;
using Models.Context;

namespace Services.AmazonWsm;

public partial class WorkSpacesApplicationsService
{
    public async Task<ApplicationsCrashes> GetCrashesAsync(AppStreamSession session, int page, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(session.InstanceId) || string.IsNullOrWhiteSpace(session.UserId)) return new ApplicationsCrashes { MissingIdentity = true };
        var start = DateTime.SpecifyKind(session.StartTime, DateTimeKind.Utc);
        var until = DateTime.UtcNow;
        var endBound = DateTime.SpecifyKind(session.ExpirationTime, DateTimeKind.Utc);
        if (endBound < until) until = endBound;
        if (session.SessionEndedTime is { } end)
        {
            // The ended time is read as local time and converted, while the start and expiration
            // times are only labelled as UTC.
            var endUtc = DateTime.SpecifyKind(end, DateTimeKind.Local).ToUniversalTime();
            if (endUtc < until) until = endUtc;
        }
        // An empty or inverted window returns an empty result without touching the database.
        if (until <= start) return new ApplicationsCrashes();
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            var zone = SessionTimeZone();
            // A crash is dropped when another session with the same instance and user covers it; a
            // session counts as other when its SessionId, Account or Region differs.
            var rows = db.ApplicationCrashes.AsNoTracking().Where(c => c.InstanceId == session.InstanceId && c.Username == session.UserId && c.FirstEventUtc >= start && c.FirstEventUtc < until && !db.AppStreamSessions.Any(other => (other.SessionId != session.SessionId || other.Account != session.Account || other.Region != session.Region) && other.InstanceId == c.InstanceId && other.UserId == c.Username && other.StartTime <= c.FirstEventUtc && other.ExpirationTime > c.FirstEventUtc && (other.SessionEndedTime == null || EF.Functions.AtTimeZone(other.SessionEndedTime.Value, zone) > EF.Functions.AtTimeZone(c.FirstEventUtc, "UTC"))));
            var total = await rows.CountAsync(ct);
            var pageSize = 10;
            // For example, 23 rows give 3 pages, so page 7 becomes 3; zero rows give page 1.
            page = Math.Clamp(page, 1, Math.Max(1, (int)Math.Ceiling(total / (double)pageSize)));
            // Ordering by CrashId after the time keeps pages stable when times are equal.
            return new ApplicationsCrashes { Total = total, Page = page, Applications = await rows.Select(c => c.ApplicationName).Distinct().CountAsync(ct), SourceEvents = await rows.SumAsync(c => (long?)c.SourceEventCount, ct) ?? 0, LatestUtc = await rows.MaxAsync(c => (DateTime?)c.FirstEventUtc, ct), Incidents = await rows.OrderByDescending(c => c.FirstEventUtc).ThenBy(c => c.CrashId).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct) };
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task<HashSet<int>> GetPoorHealthSessionIdsAsync(IEnumerable<int> sessionIds, CancellationToken ct)
    {
        var ids = sessionIds.Distinct().ToList();
        if (ids.Count == 0) return [];
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            // Rows with a null index are excluded, and an index of exactly 75 is not poor.
            return (await db.ApplicationSessionHealth.AsNoTracking().Where(h => ids.Contains(h.SessionId) && h.HealthIndex != null && h.HealthIndex < 75).Select(h => h.SessionId).ToListAsync(ct)).ToHashSet();
        }
        finally { await db.DisposeAsync(); }
    }
}
