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
using Models.Authorization;
using Models.Context;
using Models.DataMask;
using Models.Dto;
using Models.Filtering;
using Models.SearchDto;
using Models.WorkSpaces;
using NodaTime;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Tls.Crypto;
using PreMailer.Net;
using Services.Core;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using static Models.Filtering.WorkSpaceStartupMetricFilterRequest;
using static System.Net.Mime.MediaTypeNames;
using BaseResponse = Models.BaseResponse;
using ProfileScope = Models.StorageProfile.ProfileScope;

namespace Services;
public partial class WorkspacesPooledService : IWorkspacesPooledService
{
    /// <summary>
    /// Each section starts as a "No data to show" placeholder and is replaced only when its metric
    /// list has rows. If both metric sets are null, all placeholders are returned.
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

        // Both metric queries are started before either is awaited, so they run at the same time.
        var last24HoursTask = GetLast24HoursPoolsMetricInfoAsync();
        var last30DaysTask = GetLast30DaysPoolsMetricInfoAsync();

        // If either query throws, WhenAll rethrows it and no overview is returned.
        await Task.WhenAll(last24HoursTask, last30DaysTask);

        // The tasks have already finished here, so these awaits only read their results and do not
        // run the queries again.
        var last24HoursMetrics = await last24HoursTask;
        var last30DaysMetrics = await last30DaysTask;

        if (last24HoursMetrics is not null)
        {
            var last24HoursTemplate = await File.ReadAllTextAsync(overviewTemplateFilePath);

            /* Environment metrics */
            if (last24HoursMetrics.EnvironmentMetricInfos.Any())
            {
                // One row per metric item, with the environment title repeated on each of its
                // rows.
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
                // One row per category entry, showing the total, core, power test and core test
                // user counts.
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
                // Each distinct early-end type gets its own table with a grey type header.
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
                        // EXPIRED is shown as TERMINATED. Positive hours are shown as hh:mm, for
                        // example 1.5 becomes "01:30", and zero or negative hours show "N/A".
                        endedEarlyTable += $"<tr><td>{(endedEarly.Status == "EXPIRED" ? (string?)"TERMINATED" : endedEarly.Status)}</td><td>{endedEarly.Count}</td><td>{(endedEarly.Hours > 0 ? TimeSpan.FromHours(endedEarly.Hours).ToString(@"hh\:mm") : "N/A")}</td></tr>";
                    }

                    endedEarlyTable += "</tbody></table>";

                    // Amazon tables go to EndedEarlyAmazon. Every other type writes
                    // EndedEarlyUser, so a later non-Amazon type replaces an earlier one's table.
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

    public async Task<List<WorkspacePoolLogDto>> GetPoolSessionLogs(WorkSpacesPoolLogRequest request)
    {
        using WsmContext context = _contextFactory.CreateDbContext();

        // Filters are added only when set, so a null Filter or null fields return every pool
        // session.
        IQueryable<WorkspacePoolSessionInfo> query = context.WorkspacesPoolSessions;

        if (request.Filter?.PoolId is not null)
            query = query.Where(x => x.PoolId == request.Filter.PoolId.Value);

        // DateFrom is inclusive: a session starting exactly at DateFrom is kept.
        if (request.Filter?.DateFrom is not null)
            query = query.Where(x => x.StartTime >= request.Filter.DateFrom.Value);

        // Newest sessions come first. The string formatting in this final projection is done by
        // Entity Framework Core on the client after the rows are read.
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
