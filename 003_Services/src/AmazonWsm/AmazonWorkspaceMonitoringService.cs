/*
 * Keeps the stored WorkSpaces data current and supplies counts for the portal. CheckUnHealthy uses
 * the RebootLogs table as state kept between runs, so a workspace that stays unhealthy goes
 * through a reboot, then BootMove, then a single alert. GetAllHoursAsync checks each account and
 * region pair with TestConnection. It then hands each workspace to ProcessWorkspaceAsync, which
 * fills in the missing days of per-day usage and then rebuilds a month-to-date summary that
 * UpdateSummaryAsync prices through ApplyPricingAsync. Each operation opens its own short-lived
 * context from the factory, so no tracked entities are shared between calls.
 */
using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudWatchMetricStatistic = Amazon.CloudWatch.Statistic;
using Dimension = Amazon.CloudWatch.Model.Dimension;
using Exception = System.Exception;

namespace Services.AmazonWsm
{
    public class AmazonWorkspaceMonitoringService : IAmazonWorkspaceMonitoringService
    {

        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonCostOptimizerService _amazonCostOptimizerService;
        private readonly IAmazonSupportService _amazonSupportService;
        private readonly IAmazonWorkspaceLifecycleService _amazonWorkspaceLifecycleService;
        /// <summary>
        /// No context is held as a field; every method creates and disposes its own from this
        /// factory.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;


        /// <summary>
        /// Only stores the injected services; it does no work and no validation.
        /// </summary>
        public AmazonWorkspaceMonitoringService(IAmazonClientFactory amazonClientFactory,
            IAmazonCostOptimizerService amazonCostOptimizerService,
            IAmazonCoreService amazonCoreService,
            IAmazonWorkspaceLifecycleService amazonWorkspaceLifecycleService,
            IAmazonSupportService amazonSupportService,
            IAmazonSupportService supportService,
            IDbContextFactory<WsmContext> contextFactory,
            ILoggingService loggingService)
        {
            _amazonClientFactory = amazonClientFactory;
            _amazonCostOptimizerService = amazonCostOptimizerService;
            _amazonCoreService = amazonCoreService;
            _contextFactory = contextFactory;
            _amazonWorkspaceLifecycleService = amazonWorkspaceLifecycleService;
            _amazonSupportService = amazonSupportService;
            _contextFactory = contextFactory;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Returns each calendar day from the first of targetDate's month through targetDate that
        /// has no DorlafenHours row for this workspace's account, region and id. Example:
        /// targetDate is the 10th and rows exist for the 1st to the 8th, so the result is the 9th
        /// and the 10th. On the first of a month the result holds at most one date.
        /// </summary>
        private static async Task<List<DateTime>> GetMissingDatesAsync(
        WsmContext db,
        DirectoryWorkspace workspace,
        DateTime targetDate,
        CancellationToken cancellationToken
        )
        {
            var monthStart = new DateTime(targetDate.Year, targetDate.Month, 1);
            // The upper bound is the day after the target and is exclusive, so any row on the
            // target day is found even if its Date has a time part.
            var monthEnd = targetDate.Date.AddDays(1);

            var existingDates = await db.DorlafenHours
                .AsNoTracking()
                .Where(x =>
                x.AccountId == workspace.Account &&
                x.Region == workspace.Region &&
                x.WorkspaceID == workspace.WorkSpId &&
                x.Date >= monthStart &&
                x.Date < monthEnd)
                .Select(x => x.Date)
                .ToListAsync(cancellationToken);

            // Truncating to midnight lets stored dates that carry a time part still match the
            // midnight dates the loop produces; the set also collapses duplicates.
            var existingSet = existingDates.Select(x => x.Date).ToHashSet();

            var missingDates = new List<DateTime>();

            // monthStart is midnight because it is built from year and month only, so each loop
            // value is a plain date and can be compared against the set.
            for (var date = monthStart; date <= targetDate.Date; date = date.AddDays(1))
            {
                if (!existingSet.Contains(date))
                {
                    missingDates.Add(date);
                }
            }

            return missingDates;
        }
        /// <summary>
        /// A staged recovery, active only while the portal setting UnhealthyReboot is on. For each
        /// workspace stored as UNHEALTHY, the live state is read from AWS. The first time, a
        /// RebootLog row is added and the workspace is rebooted. The next time it is still
        /// unhealthy, BootMove runs. After that an alert is logged once. When the live state is
        /// AVAILABLE, the row is deleted. A second pass then clears rows whose workspace is gone or
        /// is stored as AVAILABLE or STOPPED.
        /// </summary>
        public async Task CheckUnHealthy()
        {

            using var db = _contextFactory.CreateDbContext();

            var config = await db.PortalConfiguration.FirstOrDefaultAsync();

            if (config.UnhealthyReboot)
            {

                // This selection uses the state stored in the database; AWS is queried below to
                // confirm the current state.
                var workspaces = await db.DirectoryWorkspaces.Where(x => x.State == "UNHEALTHY").ToListAsync();
                foreach (var workspace in workspaces)
                {
                    try
                    {
                        var client = await _amazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);

                        var workspaceIds = new List<string> { workspace.WorkSpId };
                        var request = new DescribeWorkspacesRequest
                        {
                            WorkspaceIds = workspaceIds
                        };

                        var response = await client.DescribeWorkspacesAsync(request);

                        if (response.Workspaces == null)
                            continue;

                        // Only one id was requested, so the first entry describes this workspace.
                        var state = response.Workspaces.FirstOrDefault().State;

                        // A RebootLog row for this workspace means a reboot was already issued in
                        // an earlier run.
                        var exisitingRecord = await db.RebootLogs.FirstOrDefaultAsync(x => x.WorkSpaceDirectoryId == workspace.DirectoryWorkspaceId);

                        if (exisitingRecord == null)
                        {
                            if (state == WorkspaceState.UNHEALTHY)
                            {
                                var rebootRecord = new RebootLog
                                {
                                    Created = DateTime.Now,
                                    Updated = DateTime.Now,
                                    WorkSpaceDirectoryId = workspace.DirectoryWorkspaceId,
                                    CurrentState = "UNHEALTHY",
                                    Rebooted = true,
                                    RecoveryReboot = false
                                };

                                db.RebootLogs.Add(rebootRecord);
                                // The row is saved before the reboot call, so if the reboot
                                // throws, the row still exists and the next run goes on to the
                                // BootMove stage instead of rebooting again.
                                await db.SaveChangesAsync();
                                await _amazonWorkspaceLifecycleService.RebootWorkspace(workspace.DirectoryWorkspaceId);

                            }
                        }
                        else
                        {
                            // Second stage: still unhealthy after one reboot. The flag is saved
                            // before BootMove, so BootMove runs at most once per log row.
                            if (state == WorkspaceState.UNHEALTHY && exisitingRecord.Rebooted && !exisitingRecord.RecoveryReboot)
                            {
                                exisitingRecord.RecoveryReboot = true;
                                await db.SaveChangesAsync();
                                await _amazonWorkspaceLifecycleService.BootMove(workspace.DirectoryWorkspaceId, db);

                            }
                            else if (state == WorkspaceState.UNHEALTHY && exisitingRecord.Rebooted && exisitingRecord.RecoveryReboot && !exisitingRecord.AlertLogged)
                            {
                                // AlertLogged keeps this log to one entry per row. Once it is set,
                                // none of the branches matches while the workspace stays
                                // unhealthy, so the row stays until the state changes.
                                exisitingRecord.AlertLogged = true;
                                await db.SaveChangesAsync();

                                var system = "System";
                                _loggingService.CreateLog("Check Unhealthy", "A Workspace remains unhealthy after auto-reboot", workspace.WorkSpId, workspace.Username, system, LoggingSeverity.Informational, "AmazonWorkspaceLifecycleService", "CheckUnhealthy", LogSource.Api);


                            }
                            else if (state == WorkspaceState.AVAILABLE)
                            {
                                // Deleting the row resets the cycle, so a later failure starts
                                // again with a plain reboot.
                                var existing = db.RebootLogs.FirstOrDefault(x => x.WorkSpaceDirectoryId == exisitingRecord.WorkSpaceDirectoryId);
                                db.RebootLogs.Remove(existing);
                                db.SaveChanges();
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        // A failure for one workspace is written to file, and the loop moves on to
                        // the next workspace.
                        _amazonCoreService.WriteToFile(ex.Message + DateTime.Now.ToString());
                        continue;
                    }
                }

                // This sweep covers every log row, including rows for workspaces the first loop
                // did not visit because their stored state is no longer UNHEALTHY.
                var items = await db.RebootLogs.ToListAsync();

                foreach (var item in items)
                {
                    try
                    {
                        var workspace = await db.DirectoryWorkspaces.FindAsync(item.WorkSpaceDirectoryId);
                        // The workspace row no longer exists, so its log row is dropped.
                        if (workspace == null)
                        {
                            var record = await db.RebootLogs.FirstOrDefaultAsync(x => x.WorkSpaceDirectoryId == item.WorkSpaceDirectoryId);
                            db.RebootLogs.Remove(record);
                            await db.SaveChangesAsync();
                            continue;
                        }

                        // This uses the stored state, not AWS; either state counts as recovered
                        // and clears the row.
                        if (workspace.State == "AVAILABLE" || workspace.State == "STOPPED")
                        {
                            var record = await db.RebootLogs.FirstOrDefaultAsync(x => x.WorkSpaceDirectoryId == item.WorkSpaceDirectoryId);
                            db.RebootLogs.Remove(record);
                            await db.SaveChangesAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceService", "CheckUnHealthy", LoggingSeverity.Error, ex, LogSource.Api);
                    }
                }

            }
            else
            {
                // With the setting off, all log rows are deleted, so turning it back on starts
                // every workspace at the first stage.
                var existing = await db.RebootLogs.ToListAsync();
                db.RebootLogs.RemoveRange(existing);
                await db.SaveChangesAsync();

            }

        }



        /// <summary>
        /// Loads hourly usage for the target date for all WorkSpaces in all configured WorkSpaces accounts and regions.
        /// </summary>
        public async Task GetAllHoursAsync(CancellationToken cancellationToken = default)
        {

            try
            {
                // Yesterday by the local clock; ProcessWorkspaceAsync backfills from the first of
                // that day's month up to this date.
                var targetDate = DateTime.Today.AddDays(-1).Date;
                using var db = _contextFactory.CreateDbContext();
                // Every account is paired with every region; pairs with no workspaces are skipped
                // below.
                var accounts = db.AWSAccounts.ToList();
                var regions = db.Regions.ToList();

                foreach (var account in accounts)
                {

                    foreach (var region in regions)
                    {
                        var workspaces = db.DirectoryWorkspaces
                            .AsNoTracking()
                            .Where(x => x.Account == account.AccountId && x.Region == region.SystemName)
                            .ToList();

                        var anyWorkspace = workspaces.FirstOrDefault();

                        if (anyWorkspace != null)
                        {
                            try
                            {
                                // TestConnection either returns true or throws. One CloudWatch
                                // query made through the first workspace decides the whole pair,
                                // and an exception skips all workspaces in that account and
                                // region.
                                var response = await TestConnection(account.AccountId, region.SystemName, anyWorkspace.WorkSpId);

                                if (!response)
                                {
                                    continue;
                                }

                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("SS1442 Error testing connection " + ex.Message + " " + DateTime.Now);
                                _loggingService.CreateErrorLog("Error testing connection: " + ex.Message, "AmazonWorkspacMonitoringeService", "GetAllHoursAsync", LoggingSeverity.Error, ex, LogSource.Api);
                                continue;
                            }

                            // Each workspace has its own try block, so one failure does not stop
                            // the rest of the pair.
                            foreach (var workspace in workspaces)
                            {
                                try
                                {
                                    await ProcessWorkspaceAsync(workspace, targetDate, cancellationToken);
                                }
                                catch (Exception ex)
                                {
                                    _amazonCoreService.WriteToFile($"Error getting hours for {workspace.WorkSpId}: {ex.Message} {DateTime.Now}");
                                    _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceMonitoringService", "ProcessWorkspaceAsync", LoggingSeverity.Error, ex, LogSource.Api);
                                }
                            }

                        }

                    }

                }
            }

            catch (Exception ex)
            {
                // Reached only when loading accounts or regions, or creating the context, fails;
                // the run then ends.
                _amazonCoreService.WriteToFile("SS1173 Error Gettign All hours " + ex.Message + " " + DateTime.Now);
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspacMonitoringeService", "GetAllHoursAsync", LoggingSeverity.Error, ex, LogSource.Api);
            }
        }
        // Per workspace per date processing
        private async Task ProcessWorkspaceAsync(
            DirectoryWorkspace workspace,
            DateTime targetDate,
            CancellationToken cancellationToken)
        {
            // Collects the missing days first, then fetches, upserts and saves one day at a time
            // before recomputing the summary. Because each day is committed separately, an
            // interruption keeps the finished days, and the next run fetches only what is still
            // missing.
            List<DateTime> missingDates;

            // This context is disposed before any network calls; each save below uses a fresh one.
            await using (var dbManager = await _contextFactory.CreateDbContextAsync(cancellationToken))
            {
                missingDates = await GetMissingDatesAsync(dbManager, workspace, targetDate, cancellationToken);
            }
            foreach (var date in missingDates)
            {
                // Cancellation is checked between days, so days already saved are kept.
                cancellationToken.ThrowIfCancellationRequested();

                var usage = await _amazonSupportService.GetHoursInUseAsync(
                    workspace.Account,
                    workspace.Region,
                    workspace.WorkSpId,
                    date,
                    cancellationToken);

                // No row is written for a null result, so the day stays missing and is retried on
                // the next run.
                if (usage == null)
                {
                    continue;
                }
                await using (var dbManager = await _contextFactory.CreateDbContextAsync(cancellationToken))
                {
                    await UpsertUsageAsync(dbManager, workspace, usage, cancellationToken);
                    await dbManager.SaveChangesAsync(cancellationToken);
                }
            }
            // This runs even when no day was missing or fetched, so the summary is rebuilt from
            // whatever rows exist.
            await UpdateSummaryAsync(workspace, targetDate, cancellationToken);

        }

        // Upserts the usaage
        private static async Task UpsertUsageAsync(WsmContext db, DirectoryWorkspace workspace, AmazonSupportService.WorkspaceUsageResult usage, CancellationToken cancellationToken)
        {
            // SingleOrDefaultAsync throws if more than one row matches the workspace id, account,
            // region and date. The caller saves the changes.
            var existing = await db.DorlafenHours
                .SingleOrDefaultAsync(x =>
                    x.WorkspaceID == usage.WorkspaceId &&
                    x.AccountId == workspace.Account &&
                    x.Region == workspace.Region &&
                    x.Date == usage.Date,
                    cancellationToken);

            if (existing == null)
            {
                existing = new Models.DorlafenHours
                {
                    WorkspaceID = usage.WorkspaceId,
                    Date = usage.Date,
                    WorkSpaceDirectoryId = workspace.DirectoryWorkspaceId,
                    Directory = workspace.DirectoryId,
                    AccountId = workspace.Account,
                    Region = workspace.Region,
                    Bundle = workspace.BundleId,

                };

                db.DorlafenHours.Add(existing);
            }

            // These measured values are overwritten on every call, so fetching the same date again
            // replaces its numbers rather than adding to them.
            existing.BillableHours = usage.BillableHours;
            existing.Mode = usage.RunningMode;
            existing.Sessions = usage.SessionCount;
        }

        // Update Summary runs through the date for a workspace
        // and uses the end of day mode.
        private async Task UpdateSummaryAsync(
            DirectoryWorkspace workspace,
            DateTime date,
            CancellationToken cancellationToken)
        {

            // The window is the whole calendar month and the end is exclusive; for a date of 15
            // March it runs from 1 March up to, but not including, 1 April.
            var monthStart = new DateTime(date.Year, date.Month, 1);
            var nextMonth = monthStart.AddMonths(1);


            await using var dbSummary = await _contextFactory.CreateDbContextAsync(cancellationToken);


            // Ordering by Date makes the first and last rows the month's earliest and latest days.
            var rows = await dbSummary.DorlafenHours.AsNoTracking()
             .Where(x =>
                        x.AccountId == workspace.Account &&
                        x.Region == workspace.Region &&
                        x.WorkspaceID == workspace.WorkSpId &&
                        x.Date >= monthStart &&
                        x.Date < nextMonth)
                    .OrderBy(x => x.Date)
                    .Select(x => new
                    {
                        x.Date,
                        x.BillableHours,
                        x.Mode
                    })
                    .ToListAsync(cancellationToken);


            // Finds the first and the last mode

            if (rows.Count == 0)
                return;

            var firstContext = rows[0].Mode;
            var lastContext = rows[rows.Count - 1].Mode;
            // Month-to-date total of billable hours across the fetched rows.
            var totalBillableHours = rows.Sum(x => x.BillableHours);

            // The summary is keyed on DateFetched equal to the target date. Each daily run
            // therefore adds a new Hours row holding month-to-date totals, and only a rerun for
            // the same date updates an existing row.
            var summary = await dbSummary.Hours.SingleOrDefaultAsync(
                x =>
                x.AccountId == workspace.Account &&
                x.Region == workspace.Region &&
                x.WorkspaceID == workspace.WorkSpId &&
                x.DateFetched == date.Date &&
                x.DorlafenCostOptimiser == true,
                cancellationToken);

            // Creation for first seen
            if (summary == null)
            {
                summary = new Models.Hours
                {
                    AccountId = workspace.Account,
                    Region = workspace.Region,
                    DateFetched = date.Date,
                    WorkspaceID = workspace.WorkSpId,
                    WorkSpaceDirectoryId = workspace.DirectoryWorkspaceId,
                    Directory = workspace.DirectoryId,
                    BundleType = workspace.ComputeTypeName,
                    DorlafenCostOptimiser = true,
                };

                dbSummary.Hours.Add(summary);
            }

            summary.BillableHours = totalBillableHours;
            // A null mode on the first or last day falls back to the workspace's current running
            // mode.
            summary.InitialMode = firstContext ?? workspace.RunningMode;
            summary.NewMode = lastContext ?? workspace.RunningMode;
            // Compute types not in the threshold table get 0.
            summary.UsageThreshold = GetUsageThreshold(workspace.ComputeTypeName) ?? 0;

            // Set only when the modes differ, ignoring case. For example, AUTO_STOP then ALWAYS_ON
            // records "ALWAYS_ON", while matching modes give null.
            summary.ChangeReported = !string.Equals(summary.InitialMode, summary.NewMode, StringComparison.OrdinalIgnoreCase)
                ? summary.NewMode
                : null;

            // Pricing changes the tracked summary before the single save that follows.
            await ApplyPricingAsync(dbSummary, summary, workspace, cancellationToken);

            await dbSummary.SaveChangesAsync(cancellationToken);

        }

        /// <summary>
        /// Looks up the charge row by bundle type and by root and user volume. If a volume is
        /// missing or no charge row matches, the cost fields are left as they are. The total is the
        /// initial cost plus hourly cost times billable hours, unless either mode is exactly
        /// "ALWAYS_ON", in which case the monthly cost is used. Example: initial 10, hourly 0.5 and
        /// 40 hours give 30.
        /// </summary>
        private static async Task ApplyPricingAsync(
        WsmContext db,
        Models.Hours summary,
        DirectoryWorkspace workspace,
        CancellationToken cancellationToken)
        {
            if (!workspace.RootVolume.HasValue || !workspace.UserVolume.HasValue)
            {
                return;
            }

            // The charge table stores volumes as text, so the numeric volume's string form must
            // match the stored value exactly.
            var rootVolume = workspace.RootVolume.Value.ToString();
            var userVolume = workspace.UserVolume.Value.ToString();

            var charge = await db.WorkspaceCharges
                .AsNoTracking()
                .FirstOrDefaultAsync(x =>
                    x.Bundle == summary.BundleType &&
                    x.Root == rootVolume &&
                    x.User == userVolume,
                    cancellationToken);

            if (charge == null)
            {
                return;
            }
            summary.HourlyCost = charge.Hourly;
            summary.InitialCost = charge.Initial;
            summary.MonthlyCost = charge.Monthly;

            summary.TotalCost = summary.InitialMode != "ALWAYS_ON" && summary.NewMode != "ALWAYS_ON"
             ? summary.InitialCost + (summary.HourlyCost * summary.BillableHours)
             : summary.MonthlyCost;
        }
        /// <summary>
        /// Maps a compute type name to a fixed threshold by exact, case-sensitive match; any other
        /// name, including null, gives null.
        /// </summary>
        private static int? GetUsageThreshold(string computeType)
        {
            switch (computeType)
            {

                case "VALUE":
                    return 81;
                case "STANDARD":
                    return 85;
                case "PERFORMANCE":
                    return 83;
                case "POWER":
                    return 83;
                case "POWERPRO":
                    return 80;
                case "GRAPHICS":
                    return 217;
                case "GRAPHICSPRO":
                    return 80;
                case "GENERALPURPOSE_4XLARGE":
                    return 120;
                case "GENERALPURPOSE_8XLARGE":
                    return 125;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Counts PortalTasks at Step 600 that are not yet completed.
        /// </summary>
        public int ScheduledTerminationCount()
        {
            using var db = _contextFactory.CreateDbContext();

            return db.PortalTasks.Where(x => x.Step == 600 && x.Completed == false).Count();

        }

        /// <summary>
        /// Queries CloudWatch UserConnected datapoints for one workspace over today and discards
        /// the result. The method either returns true or lets the exception propagate, so callers
        /// treat an exception as a failed connection.
        /// </summary>
        public async Task<bool> TestConnection(string account, string region, string workspaceId)
        {
            // The window runs from local midnight to 23:59:59 today.
            var starttime = (DateTime.Today.Date) + new TimeSpan(0, 0, 0);
            var endtime = (DateTime.Today.Date) + new TimeSpan(23, 59, 59);

            var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);
            await _amazonCostOptimizerService.GetDataPoints(client, starttime, endtime, workspaceId, "UserConnected");

            return true;

        }

        public int WorkspaceAlertRecommendationCount()
        {
            using var db = _contextFactory.CreateDbContext();
            // AlertCount counts in either direction: -12 and 10 are included, while 9 and -9 are
            // not.
            return db.DirectoryWorkspaces.Where(x => x.AutoChangeAlertTime.HasValue && (x.AlertCount >= 10 || x.AlertCount <= -10)).Count();
        }
    }
}
