/*
 * Wraps AWS WorkSpaces, CloudWatch and Secrets Manager calls together with EF Core database work
 * for workspace upkeep. AWS clients come from the injected factory per account and region.
 * Database contexts come from the context factory, except in the two methods where the caller
 * passes its own WsmContext. HandleWorkspaceNotFound deletes a row only after CheckIfOkToRemove
 * agrees. GetHoursInUseAsync reads the running mode through GetWorkSpace and then passes
 * CloudWatch data through the cost optimiser steps in a fixed order. SummaryRecord builds monthly
 * Hours rows from DorlafenHours totals and WorkspaceCharges prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.RDS;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Newtonsoft.Json;

namespace Services.AmazonWsm;

public class AmazonSupportService : IAmazonSupportService
{
    /// <summary>
    /// Builds a WorkSpaces or CloudWatch client for a given account and region, so every AWS call
    /// here targets the account the workspace belongs to.
    /// </summary>
    private readonly IAmazonClientFactory _amazonClientFactory;
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly IAmazonCostOptimizerService _amazonCostOptimizerService;
    /// <summary>
    /// Methods create a fresh context per call and dispose it with `await using`;
    /// HandleWorkspaceNotFound and SummaryRecord use the caller's context instead.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Used only to record a deletion before a row is removed.
    /// </summary>
    private readonly ReportService _reportService;

    public AmazonSupportService(ILoggingService loggingService, IAmazonClientFactory amazonClientFactory,
        IAmazonCoreService amazonCoreService, IDbContextFactory<WsmContext> contextFactory,
        IAmazonCostOptimizerService amazonCostOptimizerService, ReportService reportService)
    {
        _loggingService = loggingService;
        _amazonClientFactory = amazonClientFactory;
        _amazonCoreService = amazonCoreService;
        _amazonCostOptimizerService = amazonCostOptimizerService;
        _contextFactory = contextFactory;
        _reportService = reportService;
    }

    /// <summary>
    /// Returns true when AWS no longer reports the workspace, and false when it still exists or any
    /// other error occurs, so a failed check keeps the database row.
    /// </summary>
    public async Task<bool> CheckIfOkToRemove(string id)
    {
        var result = true;
        
        await using var ctx = await _contextFactory.CreateDbContextAsync();

        try
        {
            // The account and region for the AWS call come from the stored row, so the id is first
            // looked up in DirectoryWorkspaces.
            var ws = ctx.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == id);
            var client = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);
            var details = new List<string>
            {
                ws.WorkSpId
            };

            var request = new DescribeWorkspacesRequest
            {
                WorkspaceIds = details
            };
            var response = await client.DescribeWorkspacesAsync(request);

            // A null list is read as the workspace no longer existing.
            if (response.Workspaces == null) return true;

            // Any returned workspace means it still exists: a count of 1 gives false, while a
            // count of 0 leaves result true.
            if (response.Workspaces.Count >= 1) result = false;

            return result;
        }
        catch (AmazonWorkSpacesException ex)
        {
            // An error whose message contains both "WorkSpace ID" and "invalid" is taken to mean
            // the id is unknown, so removal is allowed; every other WorkSpaces error keeps the
            // row.
            if (ex.Message.Contains("WorkSpace ID") && ex.Message.Contains("invalid")) return true;
    
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns billable hours for one calendar day, or null when the workspace or its running mode
    /// can't be read or any step throws.
    /// </summary>
    public async Task<WorkspaceUsageResult?> GetHoursInUseAsync(string account, string region,
        string workspace, DateTime date, CancellationToken cancellationToken = default)
    {
        try
        {
            var usageDate = date.Date;
            var startTime = usageDate;
            // The window covers the whole day of date: a time of 14:30 gives a start of 00:00:00
            // and an end of 23:59:59 on that same day.
            var endTime = usageDate.AddDays(1).AddSeconds(-1);

            var cw = await _amazonClientFactory.CreateCloudWatchClient(account, region);
            // The workspace supplies the running mode and auto-stop timeout that the session step
            // needs; GetWorkSpace returns null on failure, which ends here as a null result.
            var ws = await GetWorkSpace(account, region, workspace);

            var properties = ws?.WorkspaceProperties;
            if (properties is null) return null;

            var runningMode = properties.RunningMode;
            // A blank running mode stops the method before any CloudWatch metrics are read.
            if (string.IsNullOrWhiteSpace(runningMode)) return null;

            // The order matters: raw "UserConnected" points, then session points built from them,
            // then sessions, then summed hours, each step feeding the next.
            var connected = await _amazonCostOptimizerService.GetDataPoints(cw, startTime, endTime, workspace,
                "UserConnected");
            var dataPoints = _amazonCostOptimizerService.GetSessionDataPoints(cw, connected);

            var hoursSessions = (await _amazonCostOptimizerService.GetUserSessions(
                    cw, dataPoints, workspace, runningMode, properties.RunningModeAutoStopTimeoutInMinutes.GetValueOrDefault()))
                .ToList();

            var billableHours = _amazonCostOptimizerService.GetUserConnectedHours(hoursSessions);
            // Keeps the figure within one day: 27 becomes 24, and -1 becomes 0.
            billableHours = Math.Clamp(billableHours, 0, 24);

            return new WorkspaceUsageResult(
                WorkspaceId: workspace,
                Date: usageDate,
                BillableHours: billableHours,
                RunningMode: runningMode,
                SessionCount: hoursSessions.Count);
        }
        catch (Exception ex)
        {
            // Errors go only to the file log, so a caller gets the same null as for a workspace
            // without properties.
            _amazonCoreService.WriteToFile(
                $"SS1237 Error getting hours in use for {workspace} - {ex.Message} {DateTime.Now}");
            return null;
        }
    }


    /// <summary>
    /// Reads the current version of the named secret and parses its JSON into
    /// LitigationCredentials.
    /// </summary>
    public async Task<LitigationCredentials?> GetLitigationSecret(string secretName)
    {
        // Built directly with the SDK's default credential and region resolution, not through the
        // client factory, so the lookup doesn't follow a workspace's account or region.
        var client = new AmazonSecretsManagerClient();

        var request = new GetSecretValueRequest
        {
            SecretId = secretName,
            VersionStage = "AWSCURRENT"
        };
        try
        {
            var response = await client.GetSecretValueAsync(request);
            var secret = JsonConvert.DeserializeObject<LitigationCredentials?>(response.SecretString);

            return secret;
        }
        catch (Exception ex)
        {
            // Unlike the other lookups here, a failure is logged at High severity and then
            // rethrown to the caller.
            _loggingService.CreateErrorLog(ex.Message, "AmazonSupportService", "GetLitigationSecret",
                LoggingSeverity.High, ex);

            throw;
        }
    }

    /// <summary>
    /// Returns the first workspace described for the id, or null for an empty id, an empty or null
    /// result, or any error, which is logged.
    /// </summary>
    public async Task<Workspace?> GetWorkSpace(string account, string region, string workspace)
    {
        // An empty id returns before any client is created or AWS call is made.
        if (string.IsNullOrEmpty(workspace)) return null;

        try
        {
            var thisWorkspace = new List<string>
            {
                workspace
            };

            var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);

            var request = new DescribeWorkspacesRequest
            {
                WorkspaceIds = thisWorkspace
            };

            var response = await client.DescribeWorkspacesAsync(request);

            if (response.Workspaces == null) return null;

            var result = response.Workspaces.FirstOrDefault();

            return result;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog( workspace + " " + account + " " + region + " - " + ex.Message, "AmazonWorkspaceService", "GetWorkSpace",
                LoggingSeverity.High, ex);
        }

        return null;
    }

    /// <summary>
    /// True only when the workspace is STOPPED or AVAILABLE; in that case its ComputerName and
    /// IpAddress are copied onto the stored row first.
    /// </summary>
    public async Task<bool> GetWorkSpaceReady(string id, string account, string region)
    {
        bool result = false;
        
        // Client creation sits outside the try, so its exceptions reach the caller; failures in
        // the describe call or the save give false.
        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
        var details = new List<string>
        {
            id
        };

        var request = new DescribeWorkspacesRequest
        {
            WorkspaceIds = details
        };
        try
        {
            var response = await client.DescribeWorkspacesAsync(request);

            if (response.Workspaces == null || response.Workspaces.Count == 0) return false;

            var workSpace = response.Workspaces.FirstOrDefault();

            if (workSpace != null && (workSpace.State == WorkspaceState.STOPPED ||
                                      workSpace.State == WorkspaceState.AVAILABLE))
            {
                // A separate context is opened only on the ready path, so other states make no
                // database call.
                await using var db = await _contextFactory.CreateDbContextAsync();
                var ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == id);
                ws.ComputerName = workSpace.ComputerName;
                ws.IpAddress = workSpace.IpAddress;
                
                // Saving happens before result is set, so a failed save returns false through the
                // catch.
                await db.SaveChangesAsync();
                result = true;
            }

            return result;
        }
        catch 
        {
            return false;
        }
    }
    

    /// <summary>
    /// Returns the workspace's state as a string, or "Unknown" when the list is null or the call
    /// fails.
    /// </summary>
    public async Task<string> GetWorkSpaceStatus(string id, string account, string region)
    {
        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
        var details = new List<string>
        {
            id
        };

        var request = new DescribeWorkspacesRequest
        {
            WorkspaceIds = details
        };
        try
        {
            var response = await client.DescribeWorkspacesAsync(request);

            if (response.Workspaces == null) return "Unknown";
            var workSpace = response.Workspaces.FirstOrDefault();

            return workSpace.State;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Unable to fetch WorkSpace status: " + ex.Message, "AmazonSupportService",
                "GetWorkSpaceStatus", LoggingSeverity.High, ex);
            return "Unknown";
        }
    }

    /// <summary>
    /// Removes the workspace from the caller's context only when CheckIfOkToRemove confirms it is
    /// gone. No save happens here, so the caller must call SaveChanges for the removal to persist.
    /// </summary>
    public async Task HandleWorkspaceNotFound(WsmContext db, string workspaceId)
    {
        if (await CheckIfOkToRemove(workspaceId))
        {
            var dbWorkspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == workspaceId);
            if (dbWorkspace != null)
            {
                // The deletion is reported before Remove, while the row's WorkSpId and Username
                // are still read from the tracked entity.
                _reportService.LogDeletion(dbWorkspace.WorkSpId, dbWorkspace.Username);
                db.DirectoryWorkspaces.Remove(dbWorkspace);
                _loggingService.CreateErrorLog($"WorkSpace removed from DB, not found: {workspaceId}", "AmazonSupportService", "BatchUpdateWorkspaces", LoggingSeverity.Information, null);
                _amazonCoreService.WriteToFile("WorkSpace removed from DB, not found " + workspaceId + " " + DateTime.Now.ToString());
            }
        }
    }

    /// <summary>
    /// Keeps one optimiser summary row per account, workspace and DateFetched. An existing row is
    /// updated and otherwise a new one is created. Billable hours are the month-to-date sum of the
    /// daily DorlafenHours rows. Errors go to the file log.
    /// </summary>
    public async Task SummaryRecord(string account, string region, string workspace, DateTime date, DirectoryWorkspace ws, WsmContext db)
    {
        try
        {
            // Fixed UsageThreshold values per compute type; a ComputeTypeName not listed in the
            // switches leaves UsageThreshold unchanged on an existing row and unset on a new one.
            var billingRateAutoHoliday = 81;
            var billingRateAutoStandard = 85;
            var billingRateAutoPerformance = 83;
            var billingRateAutoPower = 83;
            var billingRateAutoPowerpro = 80;
            var billingRateAutoGraphics = 217;
            var billingRateAutoGraphicspro = 80;
            var billingRateAutoGeneralpurpose4XLarge = 120;
            var billingRateAutoGeneralpurpose8XLarge = 125;
            // Year and month limit every DorlafenHours query below to the month of date; a date in
            // month 3 sums only the rows from month 3 of that year.
            var year = date.Year;
            var month = date.Month;

            // The existing row must match DateFetched exactly, including its time part, and have
            // DorlafenCostOptimiser set.
            if (db.Hours.Any(x => x.AccountId == account && x.WorkspaceID == workspace && x.DateFetched == date &&
                                  x.DorlafenCostOptimiser == true))
            {
                var status = db.Hours.FirstOrDefault(x => x.AccountId == account && x.WorkspaceID == workspace &&
                                                          x.DateFetched == date && x.DorlafenCostOptimiser == true);
                // The month-to-date total is recalculated on every run, so it picks up daily rows
                // added since the last call.
                status.BillableHours = db.DorlafenHours.Where(x =>
                        x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                        x.Date.Month == month)
                    .Sum(x => x.BillableHours);
                // Compares the initial mode with the mode of the latest DorlafenHours row in the
                // month; if InitialMode is AUTO_STOP and the latest row says ALWAYS_ON,
                // ChangeReported becomes ALWAYS_ON.
                if (status.InitialMode !=
                    db.DorlafenHours.OrderByDescending(x => x.Date).FirstOrDefault(x =>
                        x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                        x.Date.Month == month)
                        .Mode)
                    status.ChangeReported = db.DorlafenHours.OrderByDescending(x => x.Date).FirstOrDefault(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month)
                        .Mode;

                switch (ws.ComputeTypeName)
                {
                    case "VALUE":
                        status.UsageThreshold = billingRateAutoHoliday;
                        break;
                    case "STANDARD":
                        status.UsageThreshold = billingRateAutoStandard;
                        break;
                    case "PERFORMANCE":
                        status.UsageThreshold = billingRateAutoPerformance;
                        break;
                    case "POWER":
                        status.UsageThreshold = billingRateAutoPower;
                        break;
                    case "POWERPRO":
                        status.UsageThreshold = billingRateAutoPowerpro;
                        break;
                    case "GRAPHICS":
                        status.UsageThreshold = billingRateAutoGraphics;
                        break;
                    case "GRAPHICSPRO":
                        status.UsageThreshold = billingRateAutoGraphicspro;
                        break;
                    case "GENERALPURPOSE_4XLARGE":
                        status.UsageThreshold = billingRateAutoGeneralpurpose4XLarge;
                        break;
                    case "GENERALPURPOSE_8XLARGE":
                        status.UsageThreshold = billingRateAutoGeneralpurpose8XLarge;
                        break;
                }

                // The update path saves synchronously and leaves the cost fields as they were.
                db.SaveChanges();
            }
            else
            {
                // New rows take the directory, bundle, region and current running mode from the
                // supplied DirectoryWorkspace.
                var record = new Hours
                {
                    AccountId = account,
                    DateFetched = date,
                    WorkspaceID = workspace,
                    WorkSpaceDirectoryId = ws.DirectoryWorkspaceId,
                    BillableHours = db.DorlafenHours.Where(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month)
                        .Sum(x => x.BillableHours),
                    Directory = ws.DirectoryId,
                    BundleType = ws.ComputeTypeName,
                    DorlafenCostOptimiser = true,
                    Region = ws.Region,
                    NewMode = ws.RunningMode
                };
                switch (ws.ComputeTypeName)
                {
                    case "VALUE":
                        record.UsageThreshold = billingRateAutoHoliday;
                        break;
                    case "STANDARD":
                        record.UsageThreshold = billingRateAutoStandard;
                        break;
                    case "PERFORMANCE":
                        record.UsageThreshold = billingRateAutoPerformance;
                        break;
                    case "POWER":
                        record.UsageThreshold = billingRateAutoPower;
                        break;
                    case "POWERPRO":
                        record.UsageThreshold = billingRateAutoPowerpro;
                        break;
                    case "GRAPHICS":
                        record.UsageThreshold = billingRateAutoGraphics;
                        break;
                    case "GRAPHICSPRO":
                        record.UsageThreshold = billingRateAutoGraphicspro;
                        break;
                    case "GENERALPURPOSE_4XLARGE":
                        record.UsageThreshold = billingRateAutoGeneralpurpose4XLarge;
                        break;
                    case "GENERALPURPOSE_8XLARGE":
                        record.UsageThreshold = billingRateAutoGeneralpurpose8XLarge;
                        break;
                }
                
                // On the first day of the month the current running mode is the starting mode; on
                // later days the starting mode is the Mode of the earliest DorlafenHours row this
                // month.
                if (date.Day == 1)
                {
                    record.InitialMode = ws.RunningMode;
                }
                else
                {
                    var firstRecord = await db.DorlafenHours
                        .OrderBy(x => x.Date) // order by Date ascending
                        .FirstOrDefaultAsync(x =>
                            x.WorkspaceID == workspace &&
                            x.Date.Year == date.Year &&
                            x.Date.Month == date.Month);
                    
                    if (firstRecord != null)
                    {
                        record.InitialMode = firstRecord.Mode;
                    }
                    else
                    {
                        // No records found, fallback to current mode
                        record.InitialMode = ws.RunningMode;
                    }
                }

                // When the month has no rows, the comparison is against null, so ChangeReported is
                // set to null.
                if (record.InitialMode != db.DorlafenHours.OrderByDescending(x => x.Date).FirstOrDefault(x =>
                        x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                        x.Date.Month == month)?.Mode)
                    record.ChangeReported = db.DorlafenHours.OrderByDescending(x => x.Date).FirstOrDefault(x =>
                            x.AccountId == account && x.WorkspaceID == workspace && x.Date.Year == year &&
                            x.Date.Month == month)
                        ?.Mode;

                try
                {
                    // A price is matched on the bundle and the root and user volume sizes as
                    // strings; a null volume throws at .Value and ends in the inner catch.
                    var bill = await db.WorkspaceCharges.FirstOrDefaultAsync(x =>
                        x.Bundle == record.BundleType && x.Root == ws.RootVolume.Value.ToString() &&
                        x.User == ws.UserVolume.Value.ToString());

                    if (bill != null)
                    {
                        record.HourlyCost = bill.Hourly;
                        record.InitialCost = bill.Initial;
                        record.MonthlyCost = bill.Monthly;

                        // ALWAYS_ON at either the start or now charges the flat monthly cost;
                        // otherwise the cost is initial plus hourly × hours, so 10 + 0.5 × 40 =
                        // 30.
                        if (record.InitialMode == "ALWAYS_ON" || record.NewMode == "ALWAYS_ON")
                        {
                            record.TotalCost = record.MonthlyCost;
                        }
                        else
                        {
                            record.TotalCost =
                                record.InitialCost + (record.HourlyCost * record.BillableHours);
                        }
                    }

                    // The row is added even when no price matched, with its cost fields left
                    // unset.
                    db.Hours.Add(record);
                    await db.SaveChangesAsync();
                }
                catch
                {
                    // Any failure in pricing or saving drops the new row without writing to a log.
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures outside the inner block, including on the update path, are written to the
            // file log and not rethrown.
            _amazonCoreService.WriteToFile("SS1422 Unable to create summary record " + ex.Message + " " + DateTime.Now.ToString());
        }
    }

    /// <summary>
    /// Result of GetHoursInUseAsync: BillableHours is already clamped to 0–24, and SessionCount is
    /// the number of sessions GetUserSessions returned.
    /// </summary>
    public sealed record WorkspaceUsageResult(
        string WorkspaceId,
        DateTime Date,
        int BillableHours,
        string RunningMode,
        int SessionCount);
}
