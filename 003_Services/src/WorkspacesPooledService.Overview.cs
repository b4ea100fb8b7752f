/*
 * Builds the data for an HTML email overview of pooled workspace activity. Pool and session rows
 * are read through the context factory and aggregated into a last-24-hours result and a
 * last-30-days result. Each list in those results is then rendered as an HTML table string on a
 * WorkspacesPoolsOverview. Both aggregations use GetPoolUserFunctions to build a
 * Username-to-Function lookup, and PoolUserCategory to resolve a user against it. A separate
 * method returns a filtered, newest-first session log as DTOs with formatted dates and durations.
 * Any section whose data is empty keeps its "No data to show" placeholder.
 */
using Amazon;
using Amazon.SimpleSystemsManagement.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Primitives;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using NodaTime;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Tls.Crypto;
using PreMailer.Net;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace Services;
public partial class WorkspacesPooledService : IWorkspacesPooledService
{
    /// <summary>
    /// Returns the overview with each section as a self-contained HTML table string, or the
    /// placeholder paragraph where that section has no rows.
    /// </summary>
    public async Task<WorkspacesPoolsOverview> GetWorkspacesPoolOverXServices()
    {
        var baseEmailTemplatePath = Path.Combine(AppContext.BaseDirectory,
                                "wwwroot",
                                "EmailTemplates");

        var overviewTemplateFilePath = $"{baseEmailTemplatePath}/WorkspacePooledOverview.html";
        // content placeholders
        var content = new WorkspacesPoolsOverview
        {
            EnvironmentMetrics = "<p> No data to show</p>",
            TodayPoolSessions = "<p> No data to show</p>",
            TodayPoolUsers = "<p> No data to show</p>",
            EndedEarlyAmazon = "<p> No data to show</p>",
            EndedEarlyUser = "<p> No data to show</p>",
            Last30PoolSessions = "<p> No data to show</p>",
            SessionCategories = "<p> No data to show</p>"
        };

        // Both aggregations are started before either is awaited, so their queries overlap. This
        // works because each method creates its own DbContext, and a single EF Core context does
        // not allow concurrent operations.
        var last24HoursTask = GetLast24HoursPoolsMetricInfoAsync();
        var last30DaysTask = GetLast30DaysPoolsMetricInfoAsync();

        await Task.WhenAll(last24HoursTask, last30DaysTask);

        // The tasks have already completed after WhenAll, so these awaits only unwrap the results.
        // A failure in either task surfaces from WhenAll first.
        var last24HoursMetrics = await last24HoursTask;
        var last30DaysMetrics = await last30DaysTask;

        // The 24-hour block and the 30-day block each overwrite only the placeholders for their
        // own sections.
        if (last24HoursMetrics is not null)
        {
            var last24HoursTemplate = await File.ReadAllTextAsync(overviewTemplateFilePath);

            /* Environment metrics */
            if (last24HoursMetrics.EnvironmentMetricInfos.Any())
            {
                // Writes one row per metric item and repeats the pool name on each row. The
                // 24-hour method gives each pool six items, so two pools produce 12 rows.
                var environmentMetricsTable = "<table style='width: 300px; vertical-align: top;' class='blueTable'><thead><tr><th>Environment</th><th>Metric</th><th>Result</th></tr></thead><tbody>";

                foreach (var environmentMetric in last24HoursMetrics.EnvironmentMetricInfos)
                {
                    foreach (var x in environmentMetric.Items)
                    {
                        environmentMetricsTable += $"<tr><td>{environmentMetric.Title}</td><td>{x.Name}</td><td>{x.Result}</td></tr>";
                    }
                }

                environmentMetricsTable += "</tbody></table>";

                content.EnvironmentMetrics = environmentMetricsTable;
            }
            /* End environment metrics */

            /* Today's pool session details */
            var todaysPoolSessions = last24HoursMetrics.TodayPoolSessions;

            // The 24-hour method always adds exactly four rows here (started, open, ended, unique
            // users), so this table is rendered whenever that result is present.
            if (todaysPoolSessions.Any())
            {
                var todaysPoolSessionsTable = "<table style='width: 400px;table-layout:fixed' class='blueTable'><thead><tr><th colspan='2'>TODAY POOL SESSIONS</th></tr><thead><tbody>";

                foreach (var todaysPoolSession in todaysPoolSessions)
                {
                    todaysPoolSessionsTable += $"<tr><td>{todaysPoolSession.MetricName}</td><td>{todaysPoolSession.Volume}</td></tr>";
                }
                todaysPoolSessionsTable += "</tbody></table>";

                content.TodayPoolSessions = todaysPoolSessionsTable;
            }
            /* End today's pool session details */

            /* Pool Session Today Users Category */
            var todaysPoolUsers = last24HoursMetrics.PoolSessionTodayUsersCategory;

            if (todaysPoolUsers.Any())
            {
                // The 24-hour method adds a single entry to this list, so this table has one data
                // row.
                var todaysPoolUsersTable = "<table style='width: 500px;table-layout:fixed' class='blueTable'><thead><tr><th style='width:150px'>Total Users</th><th style='width:150px'>Core Users</th><th style='width:170px'>Power Test Users </th><th style='width:150px'>Core Test Users </th><tr><thead><tbody>";

                foreach (var todaysPoolUser in todaysPoolUsers)
                {
                    todaysPoolUsersTable += $"<tr><td>{todaysPoolUser.TotalUser}</td><td>{todaysPoolUser.TotalCoreUsers}</td><td>{todaysPoolUser.TotalPowerTestUsers} </td><td>{todaysPoolUser.TotalCoreTestUsers}</td></tr>";
                }

                todaysPoolUsersTable += "</tbody></table>";

                content.TodayPoolUsers = todaysPoolUsersTable;
            }
            /* End pool session today users category */

            /* Early Session Ended */
            var endEarlySession = last24HoursMetrics.EarlySessionEnded;

            if (endEarlySession.Any())
            {
                // One table is built per distinct type present. A type with no early-ended
                // sessions gets no table and keeps its placeholder.
                var endEarlySessionGroupByTypeResult = endEarlySession.Select(x => x.Type).Distinct();
                foreach (var endEarlySessionGroupByType in endEarlySessionGroupByTypeResult)
                {
                    var earlySessionEnded = endEarlySession
                        .Where(x => x.Type == endEarlySessionGroupByType)
                        .ToList();

                    if (!earlySessionEnded.Any()) continue;

                    var endedEarlyTable = $"<table style='width: 300px; vertical-align: top;' class='blueTable'><thead><tr><th colspan='3' style='background-color:grey'>{endEarlySessionGroupByType.ToString().ToUpper()}</th></tr><tr><th>Status</th><th>Count</th><th>Average Hours</th></tr></thead><tbody>";

                    foreach (var endedEarly in earlySessionEnded)
                    {
                        // Shows an EXPIRED state as TERMINATED. The average duration prints as
                        // hh:mm, so 2.5 hours becomes "02:30"; a zero average prints "N/A". The hh
                        // format shows only the hours within a day, so 26.5 hours also prints
                        // "02:30".
                        endedEarlyTable += $"<tr><td>{(endedEarly.Status == "EXPIRED" ? (string?)"TERMINATED" : endedEarly.Status)}</td><td>{endedEarly.Count}</td><td>{(endedEarly.Hours > 0 ? TimeSpan.FromHours(endedEarly.Hours).ToString(@"hh\:mm") : "N/A")}</td></tr>";
                    }

                    endedEarlyTable += "</tbody></table>";

                    // Amazon-type tables fill EndedEarlyAmazon, and every other type fills
                    // EndedEarlyUser.
                    if (endEarlySessionGroupByType == EarlySessionType.Amazon)
                    {
                        content.EndedEarlyAmazon = endedEarlyTable;
                        continue;
                    }

                    content.EndedEarlyUser = endedEarlyTable;
                }
            }
            /* End early session ended */
        }
        if (last30DaysMetrics is not null)
        {
            /* Last 30 days */
            var last30Days = last30DaysMetrics.Last30PoolSessions;

            if (last30Days.Any())
            {
                // Rows arrive already sorted oldest day first by the 30-day method, with each date
                // formatted as dd/MM/yyyy.
                var last30DaysTable = "<table class='blueTable'><thead><tr><th>Metric Date</th><th>Session Count</th><tr><thead><tbody>";

                foreach (var last30DaysSession in last30Days)
                {
                    last30DaysTable += $"<tr><td>{last30DaysSession.MetricName}</td><td>{last30DaysSession.Volume}</td></tr>";
                }

                last30DaysTable += "</tbody></table>";

                content.Last30PoolSessions = last30DaysTable;
            }
            /* End last 30 days */

            /* Session Categories */
            var sessionCategories = last30DaysMetrics.SessionCategories;

            if (sessionCategories.Any())
            {
                // Rows arrive sorted by session count, largest first.
                var sessionCategoriesTable = "<table style='width: 300px; vertical-align: top;' class='blueTable'><thead><tr><th>Category</th><th> Session Count</th><thead><tbody>";

                foreach (var sessionCategory in sessionCategories)
                {
                    sessionCategoriesTable += $"<tr><td>{sessionCategory.Name}</td><td>{sessionCategory.Count}</td></tr>";
                }

                sessionCategoriesTable += "</tbody></table>";

                content.SessionCategories = sessionCategoriesTable;
            }
            /* End session Categories */
        }

        return content;
    }

    /// <summary>
    /// Pool figures of the last 24 hours: each pool's state and capacity, the sessions started in
    /// the window, their users by category, and those that ended before their expiry.
    /// </summary>
    private async Task<WorkspacesPoolsLast24HoursMetricInfo> GetLast24HoursPoolsMetricInfoAsync()
    {
        await using var db = _contextFactory.CreateDbContext();
        // The window rolls back exactly 24 hours from the current local time, unlike the 30-day
        // method, which starts at midnight.
        var from = DateTime.Now.AddHours(-24);
        // Pools are ordered by name, so the environment table lists them alphabetically.
        var pools = await db.WorkspacePools.AsNoTracking().OrderBy(x => x.PoolName).ToListAsync();
        // Only sessions started inside the window are loaded. A session started earlier that is
        // still open is missing from every 24-hour count.
        var sessions = await db.WorkspacesPoolSessions.AsNoTracking().Where(x => x.StartTime >= from).ToListAsync();
        var userFunctions = await GetPoolUserFunctions(db);
        var result = new WorkspacesPoolsLast24HoursMetricInfo();

        foreach (var pool in pools)
        {
            // State and capacity figures come from the stored pool row. Only "Sessions Started" is
            // computed, by counting the window's sessions that carry this pool's Id.
            result.EnvironmentMetricInfos.Add(new PoolEnvironmentMetricInfo
            {
                Title = pool.PoolName,
                Items = new List<PoolMetricItem>
                {
                    new PoolMetricItem { Name = "State", Result = pool.State },
                    new PoolMetricItem { Name = "Desired Sessions", Result = pool.DesiredUserSessions.ToString() },
                    new PoolMetricItem { Name = "Actual Sessions", Result = pool.ActualUserSessions.ToString() },
                    new PoolMetricItem { Name = "Active Sessions", Result = pool.ActiveUserSessions.ToString() },
                    new PoolMetricItem { Name = "Available Sessions", Result = pool.AvailableUserSessions.ToString() },
                    new PoolMetricItem { Name = "Sessions Started", Result = sessions.Count(x => x.PoolId == pool.Id).ToString() }
                }
            });
        }

        // Each user is counted once however many sessions they started, and these distinct ids
        // drive both the unique-user figure and the category counts.
        var userIds = sessions.Select(x => x.UserId).Distinct().ToList();
        result.TodayPoolSessions.Add(new PoolSessionMetric { MetricName = "Sessions Started", Volume = sessions.Count });
        // Open and ended sessions together always add up to Sessions Started, since each session
        // either has an end time or does not.
        result.TodayPoolSessions.Add(new PoolSessionMetric { MetricName = "Sessions Open", Volume = sessions.Count(x => !x.SessionEndedTime.HasValue) });
        result.TodayPoolSessions.Add(new PoolSessionMetric { MetricName = "Sessions Ended", Volume = sessions.Count(x => x.SessionEndedTime.HasValue) });
        result.TodayPoolSessions.Add(new PoolSessionMetric { MetricName = "Unique Users", Volume = userIds.Count });

        // A user's category is their pool user Function, compared without case or spaces, so
        // "Power Test" and "powertest" are the same category.
        var categories = userIds.Select(id => PoolUserCategory(userFunctions, id).Replace(" ", "").ToUpperInvariant()).ToList();
        // A user whose normalised Function is none of the three names, including "UNCATEGORISED",
        // counts only in TotalUser. The three category counts can therefore sum to less than the
        // total.
        result.PoolSessionTodayUsersCategory.Add(new PoolSessionUsersCategory
        {
            TotalUser = userIds.Count,
            TotalCoreUsers = categories.Count(x => x == "CORE"),
            TotalPowerTestUsers = categories.Count(x => x == "POWERTEST"),
            TotalCoreTestUsers = categories.Count(x => x == "CORETEST")
        });

        // A session ended early when it ended before its expiry. DISCONNECTED is the state the
        // user leaves it in; any other last state (EXPIRED …) was set by the service.
        result.EarlySessionEnded = sessions
            .Where(x => x.SessionEndedTime.HasValue && x.SessionEndedTime.Value < x.ExpirationTime)
            .GroupBy(x => new
            {
                Type = x.ConnectionState == "DISCONNECTED" ? EarlySessionType.User : EarlySessionType.Amazon,
                Status = x.ConnectionState
            })
            .Select(g => new EarlySessionEndedInfo
            {
                Type = g.Key.Type,
                Status = g.Key.Status,
                Count = g.Count(),
                Hours = g.Average(x => x.DurationHours)
            })
            .ToList();

        return result;
    }

    /// <summary>
    /// Pool sessions of the last 30 days: the count started on each day, oldest first, and the
    /// count per category (the pool user's Function).
    /// </summary>
    private async Task<WorkspacesPoolsLast30DaysMetricInfo> GetLast30DaysPoolsMetricInfoAsync()
    {
        // This method uses its own context so it can run alongside the 24-hour query.
        await using var db = _contextFactory.CreateDbContext();
        // Midnight today minus 30 days. Run at any time on day D, the window covers dates D-30
        // through D, which is 31 calendar dates.
        var from = DateTime.Today.AddDays(-30);
        // Only the start time and user id are fetched, because they are all the grouping below
        // needs.
        var sessions = await db.WorkspacesPoolSessions.AsNoTracking()
                               .Where(x => x.StartTime >= from)
                               .Select(x => new { x.StartTime, x.UserId })
                               .ToListAsync();
        var userFunctions = await GetPoolUserFunctions(db);

        // A day with no sessions produces no row, so the list can have fewer than 31 entries.
        return new WorkspacesPoolsLast30DaysMetricInfo
        {
            Last30PoolSessions = sessions.GroupBy(x => x.StartTime.Date)
                                         .OrderBy(g => g.Key)
                                         .Select(g => new PoolSessionMetric { MetricName = g.Key.ToString("dd/MM/yyyy"), Volume = g.Count() })
                                         .ToList(),
            SessionCategories = sessions.GroupBy(x => PoolUserCategory(userFunctions, x.UserId))
                                        .OrderByDescending(g => g.Count())
                                        .Select(g => new PoolSessionCategory { Name = g.Key, Count = g.Count() })
                                        .ToList()
        };
    }

    /// <summary>
    /// Pool users' Function by Username (the sessions' UserId); the first user wins when a name
    /// repeats.
    /// </summary>
    private static async Task<Dictionary<string, string>> GetPoolUserFunctions(WsmContext db)
    {
        // Grouping runs in memory after the query. Without an OrderBy, which row counts as "first"
        // for a repeated Username follows the database's return order. Lookups use the
        // dictionary's default comparer, so Usernames must match exactly, including case.
        return (await db.WorkspacesPoolUser.AsNoTracking()
                        .Where(x => x.Username != null)
                        .Select(x => new { x.Username, x.Function })
                        .ToListAsync())
               .GroupBy(x => x.Username)
               .ToDictionary(g => g.Key, g => g.First().Function);
    }

    /// <summary>
    /// The user's Function, or "Uncategorised" for an unknown user or an empty Function.
    /// </summary>
    private static string PoolUserCategory(Dictionary<string, string> userFunctions, string userId)
    {
        // The null check is needed before TryGetValue, which throws on a null key. A Function of
        // only whitespace falls back to "Uncategorised", just like an unknown user.
        return userId != null && userFunctions.TryGetValue(userId, out var function) && !string.IsNullOrWhiteSpace(function)
                   ? function.Trim()
                   : "Uncategorised";
    }

    /// <summary>
    /// Returns every matching session with no paging, newest first. A null Filter, or a null field
    /// within it, leaves that condition off.
    /// </summary>
    public async Task<List<WorkspacePoolLogDto>> GetPoolSessionLogs(WorkSpacesPoolLogRequest request)
    {
        using WsmContext context = _contextFactory.CreateDbContext();

        // The query is only composed here and runs once, at ToListAsync.
        IQueryable<WorkspacePoolSessionInfo> query = context.WorkspacesPoolSessions;

        if (request.Filter?.PoolId is not null)
            query = query.Where(x => x.PoolId == request.Filter.PoolId.Value);

        if (request.Filter?.DateFrom is not null)
            query = query.Where(x => x.StartTime >= request.Filter.DateFrom.Value);

        // Timestamps are formatted day-first to the second, and a session with no end time gets a
        // null SessionEnd. Duration splits the hours into whole hours and rounded minutes, so 2.75
        // becomes "2 hrs 45 mins"; a zero duration shows "N/A".
        var pooledLogs = await query.OrderByDescending(x => x.StartTime)
            .Select(x => new WorkspacePoolLogDto
            {
                SessionId = x.SessionId,
                InstanceId = x.InstanceId,
                UserId = x.UserId,
                SessionStart = x.StartTime.ToString("dd/MM/yyyy HH:mm:ss"),
                SessionExpiry = x.ExpirationTime.ToString("dd/MM/yyyy HH:mm:ss"),
                SessionEnd = x.SessionEndedTime.HasValue
                    ? x.SessionEndedTime.Value.ToString("dd/MM/yyyy HH:mm:ss")
                    : null,
                ConnectionState = x.ConnectionState,
                Duration = x.DurationHours > 0
                    ? $"{(int)x.DurationHours} hrs {(int)Math.Round((x.DurationHours - Math.Truncate(x.DurationHours)) * 60)} mins"
                    : "N/A"
            })
            .ToListAsync();

        return pooledLogs;
    }
}
