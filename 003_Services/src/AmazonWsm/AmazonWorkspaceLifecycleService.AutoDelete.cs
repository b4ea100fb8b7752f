/*
 * Runs the scheduled AutoDelete pass that terminates idle Amazon WorkSpaces. It first disables
 * WorkSpaces, then reads the portal configuration and custom settings and walks every open
 * step-600 portal task whose action date has passed. For each task, one of several outcomes
 * applies. The task may be deferred by the enablement grace period or skipped for litigation hold.
 * It may be dropped because of an AutoDelete tag, or the WorkSpace may be terminated (or only
 * simulated) by its last connection date. Otherwise the task is cancelled as a WorkSpace still in
 * use. Outcomes are written both to the core service's file log and to the logging service.
 */
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Models;
using Tag = Amazon.WorkSpaces.Model.Tag;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
    {
        public async Task AutoDeleteWorkSpaces()
        {
            _amazonCoreService.WriteToFile($"SS729 Start AutoDelete Process {System.DateTime.Now.ToString()}");

            // Disable WorkSpaces first - must complete before terminating WorkSpaces
            await DisableWorkSpaces();

            // DisableWorkSpaces is awaited outside this try, so an exception from it leaves the
            // method before any task is read and before the completion entry at the end is
            // written.
            try
            {
                using (var context = _contextFactory.CreateDbContext())
                {
                    // With no PortalConfiguration or CustomSettings row these are null, and the
                    // first member access throws into the outer catch below, so no task is
                    // processed.
                    var config = await context.PortalConfiguration.FirstOrDefaultAsync();
                    var settings = await context.CustomSettings.FirstOrDefaultAsync();

                    // Check if AutoDelete is enabled but AutoDeleteEnabledDate is not set
                    if (config.AutoDelete && !config.AutoDeleteEnabledDate.HasValue)
                    {
                        // The return below also skips the final "Process Complete" file entry,
                        // because it leaves the method from inside the try.
                        _amazonCoreService.WriteToFile($"AutoDelete termination skipped because AutoDeleteEnabledDate is not set {System.DateTime.Now.ToString()}");
                        _loggingService.CreateErrorLog(
                            "AutoDelete skipped because AutoDeleteEnabledDate is not set",
                            nameof(AmazonWorkspaceLifecycleService),
                            "AutoDeleteWorkspaces",
                            LoggingSeverity.Error);
                        return;
                    }
                    else if (config.AutoDelete
                        && config.AutoDeleteDays.HasValue
                        && config.AutoDeleteSafetyDays.HasValue)
                    {
                        // Only tasks at step 600 that are not completed and whose ActionDateTime
                        // is earlier than midnight today are picked up. The list is read without
                        // tracking, so each branch that removes a task first re-fetches it with
                        // FindAsync to get a tracked entity.
                        var taskList = await context.PortalTasks.AsNoTracking()
                            .Where(x => x.Step == 600 && x.Completed == false && x.ActionDateTime.HasValue && x.ActionDateTime.Value < System.DateTime.Today)
                            .ToListAsync();

                        foreach (var taskToDeleteWorkSpace in taskList)
                        {
                            try
                            {
                                // A task whose WorkSpaceDirectoryId matches no row gives a null
                                // WorkSpace, and then none of the branches below run for it.
                                var workSpace = await context.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == taskToDeleteWorkSpace.WorkSpaceDirectoryId);
                                // Only the tag name is checked, so any tag named "AutoDelete",
                                // whatever its value, sends the WorkSpace down the prevention
                                // branch further on.
                                var hasAutoDeleteTag = await context.Tags.Where(x => x.DirectoryWorkspaceId == workSpace.DirectoryWorkspaceId && x.TagName == "AutoDelete").AnyAsync();
                                if (workSpace != null)
                                {
                                    // The portal-wide day counts are the defaults. Their presence
                                    // was already required by the else-if that guards this loop.
                                    var configAutoDeleteDays = config.AutoDeleteDays.Value;
                                    var configSafetyDays = config.AutoDeleteSafetyDays.Value;

                                    // Use defaults from PortalConfiguration, but override if WorkSpace has ApProfile settings defined
                                    if (workSpace.ApProfileId != null)
                                    {
                                        var autoProvision = await context.AutoProvision.FirstOrDefaultAsync(x => x.Id == workSpace.ApProfileId.Value);

                                        // The profile replaces the defaults only when it defines
                                        // both values. A profile with just one of them leaves both
                                        // defaults in place.
                                        if (autoProvision != null && autoProvision.AutoDeleteDays.HasValue && autoProvision.AutoDeleteSafetyDays.HasValue)
                                        {
                                            configAutoDeleteDays = autoProvision.AutoDeleteDays.Value;
                                            configSafetyDays = autoProvision.AutoDeleteSafetyDays.Value;
                                        }
                                    }

                                    // With 30 AutoDelete days and 7 safety days the window is 37
                                    // days. It is used both for deleteDate below and for
                                    // IsSafeToTerminateWhenNotConnected.
                                    var totalAutoDeleteWindow = configAutoDeleteDays + configSafetyDays;
                                    // The grace period counts from the day AutoDelete was switched
                                    // on. Enabled on 1 March with 30 and 7 days gives a start of
                                    // 31 March and an end of 7 April, and before 7 April every
                                    // task is deferred.
                                    var enablementGracePeriodStartDate = config.AutoDeleteEnabledDate.Value.Date.AddDays(configAutoDeleteDays);
                                    var enablementGracePeriodEndDate = enablementGracePeriodStartDate.AddDays(configSafetyDays);

                                    // A deferred task is left as it is, so the same task is
                                    // examined again on the next run once the grace period has
                                    // ended.
                                    if (System.DateTime.Today < enablementGracePeriodEndDate)
                                    {
                                        _amazonCoreService.WriteToFile(
                                            $"AutoDelete termination deferred for {workSpace.WorkSpId}. " +
                                            $"The enablement grace period ends on {enablementGracePeriodEndDate:yyyy-MM-dd}.");

                                        _loggingService.CreateErrorLog(
                                            $"AutoDelete termination deferred for {workSpace.WorkSpId}. The enablement grace period ends on {enablementGracePeriodEndDate:yyyy-MM-dd}",
                                            nameof(AmazonWorkspaceLifecycleService),
                                            "AutoDeleteWorkspaces",
                                            LoggingSeverity.Warning);

                                        continue;
                                    }

                                    // With the daily check on, the hold is looked up live by
                                    // username. Otherwise the stored LitigationHold flag is used,
                                    // and only when litigation hold is enabled at all. A held
                                    // WorkSpace keeps its task, so it is checked again on every
                                    // run.
                                    if (settings.EnableLitigationHold && settings.EnableLitigationHoldDailyCheck)
                                    {
                                        if (await _amazonValidationService.CheckForLitigationHold(workSpace.Username))
                                        {
                                            continue;
                                        }
                                    }
                                    else if ((settings.EnableLitigationHold && workSpace.LitigationHold))
                                    {
                                        continue;
                                    }

                                    // Removing the task stops this WorkSpace from being
                                    // reconsidered. A database failure here is logged as critical,
                                    // and the prevention entries are still written.
                                    if (hasAutoDeleteTag == true)
                                    {
                                        // Workspace is tagged to prevent AutoDelete
                                        try
                                        {
                                            var task = await context.PortalTasks.FindAsync(taskToDeleteWorkSpace.Id);
                                            if (task != null)
                                            {
                                                context.PortalTasks.Remove(task);
                                                await context.SaveChangesAsync();
                                            }
                                        }
                                        catch (Exception dbEx)
                                        {
                                            _loggingService.CreateErrorLog(dbEx.Message, nameof(AmazonWorkspaceLifecycleService), nameof(AutoDeleteWorkSpaces), LoggingSeverity.Critical, dbEx);
                                        }

                                        _amazonCoreService.WriteToFile("WorkSpace " + taskToDeleteWorkSpace.workspaceid + $" is tagged to prevent Auto delete  {System.DateTime.Now.ToString()}");

                                        _loggingService.CreateLog(
                                            "AutoDelete Prevented",
                                            "WorkSpace is tagged to prevent AutoDelete",
                                            workSpace.WorkSpId,
                                            workSpace.Username,
                                            "System",
                                            LoggingSeverity.Warning,
                                            nameof(AmazonWorkspaceLifecycleService),
                                            nameof(AutoDeleteWorkSpaces));

                                        continue;
                                    }

                                    // Calculate the threshold date for auto-delete candidates
                                    // deleteDate is when the task's ActionDateTime falls on, and totalAutoDeleteWindow is the threshold before that date (i.e. deleteDate + autoDeleteWindow = ActionDateTime)
                                    var deleteDate = taskToDeleteWorkSpace.ActionDateTime.Value.AddDays(-totalAutoDeleteWindow);
                                    // This falls back to the portal-wide AutoDeleteDays, not to a
                                    // profile override, and it is used only by
                                    // IsSafeToTerminateWhenNotConnected.
                                    var thresholdDays = settings.TerminateNeverConnectedDays ?? config.AutoDeleteDays.Value;
                                    // deleteDate is ActionDateTime minus the window. An action
                                    // time of 10 April with a 37-day window gives 4 March, so a
                                    // WorkSpace last connected on 1 March is terminated here. A
                                    // WorkSpace with no recorded connection, or one connected on
                                    // or after that date, goes on to the next test.
                                    if (workSpace != null && workSpace.LastConnect.HasValue && workSpace.LastConnect.Value.Date < deleteDate)
                                    {
                                        // In simulate mode the task is not removed, so the same
                                        // WorkSpace is reported again as simulated on each later
                                        // run.
                                        if (settings.AutoDeleteSimulate)
                                        {
                                            _amazonCoreService.WriteToFile("Simulate AutoDelete WorkSpace " + taskToDeleteWorkSpace.workspaceid + " Last connected to on " + workSpace.LastConnect.Value.ToLongDateString() + " was Terminated after Safety Period  " + System.DateTime.Now.ToString());
                                        }
                                        else
                                        {
                                            // If termination or the task removal throws, the
                                            // exception is logged at both Error and Critical
                                            // severity. The "terminated" file and log entries
                                            // after the catch are then still written.
                                            try
                                            {
                                                // Termination runs before the task is removed. One that
                                                // does not answer "OK" skips the removal and the
                                                // "terminated" entries below.
                                                if (await TerminateWorkspace(taskToDeleteWorkSpace.WorkSpaceDirectoryId.Value, "AutoDelete") != "OK") continue;
                                                var task = await context.PortalTasks.FindAsync(taskToDeleteWorkSpace.Id);
                                                if (task != null)
                                                {
                                                    context.PortalTasks.Remove(task);
                                                    await context.SaveChangesAsync();
                                                }
                                            }
                                            catch (Exception dbEx)
                                            {
                                                _loggingService.CreateErrorLog(dbEx.Message, nameof(AmazonWorkspaceLifecycleService), nameof(AutoDeleteWorkSpaces), LoggingSeverity.Error, dbEx);
                                                _loggingService.CreateErrorLog(dbEx.Message, nameof(AmazonWorkspaceLifecycleService), nameof(AutoDeleteWorkSpaces), LoggingSeverity.Critical, dbEx);
                                            }

                                            _amazonCoreService.WriteToFile("WorkSpace " + taskToDeleteWorkSpace.workspaceid + " Last connected to on " + workSpace.LastConnect.Value.ToLongDateString() + " was Terminated after Safety Period  " + System.DateTime.Now.ToString());
                                            _loggingService.CreateLog(
                                                "WorkSpace Terminated",
                                                $"WorkSpace last connected ({workSpace.LastConnect.Value.ToLongDateString()}) was terminated by AutoDelete after safety period",
                                                workSpace.WorkSpId,
                                                workSpace.Username,
                                                "System",
                                                LoggingSeverity.Info,
                                                nameof(AmazonWorkspaceLifecycleService),
                                                nameof(AutoDeleteWorkSpaces));
                                        }
                                    }
                                    else if (IsSafeToTerminateWhenNotConnected(config, workSpace, taskToDeleteWorkSpace, totalAutoDeleteWindow, thresholdDays))
                                    {
                                        // The simulated message uses a null-conditional date
                                        // because this branch is also reached for WorkSpaces that
                                        // have no LastConnect value.
                                        if (settings.AutoDeleteSimulate)
                                        {
                                            _amazonCoreService.WriteToFile("Simulate AutoDelete WorkSpace " + taskToDeleteWorkSpace.workspaceid + " Last connected to on " + workSpace.LastConnect?.ToLongDateString() + " was Terminated after Safety Period  " + System.DateTime.Now.ToString());
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // The "Scheduler" reason here separates this path
                                                // from the "AutoDelete" reason used for WorkSpaces
                                                // with a known old connection. A failed termination
                                                // skips the entries below, as above.
                                                if (await TerminateWorkspace(taskToDeleteWorkSpace.WorkSpaceDirectoryId.Value, "Scheduler") != "OK") continue;
                                                var task = await context.PortalTasks.FindAsync(taskToDeleteWorkSpace.Id);
                                                if (task != null)
                                                {
                                                    context.PortalTasks.Remove(task);
                                                    await context.SaveChangesAsync();
                                                }
                                            }
                                            catch (Exception dbEx)
                                            {
                                                _loggingService.CreateErrorLog(dbEx.Message, nameof(AmazonWorkspaceLifecycleService), nameof(AutoDeleteWorkSpaces), LoggingSeverity.Error, dbEx);
                                            }
                                            // On this path only the logging-service entry is
                                            // written, with no matching file entry. As in the
                                            // branch above, it is still written after an exception
                                            // caught from termination or removal.
                                            _loggingService.CreateLog(
                                                "WorkSpace Terminated",
                                                $"WorkSpace last connected ({ workSpace?.LastConnect?.ToLongDateString()}) was terminated by AutoDelete after safety period",
                                                workSpace.WorkSpId,
                                                workSpace.Username,
                                                "System",
                                                LoggingSeverity.Info,
                                                nameof(AmazonWorkspaceLifecycleService),
                                                nameof(AutoDeleteWorkSpaces));
                                        }
                                    }
                                    else
                                    {
                                        // This branch is reached when the WorkSpace connected on
                                        // or after deleteDate and
                                        // IsSafeToTerminateWhenNotConnected returns false. If
                                        // FindAsync finds no task, Remove is given null and the
                                        // catch logs the failure. The file and "Stopped" entries
                                        // after the catch are written in either case.
                                        try
                                        {
                                            var task = await context.PortalTasks.FindAsync(taskToDeleteWorkSpace.Id);
                                            context.PortalTasks.Remove(task);
                                            await context.SaveChangesAsync();
                                            _loggingService.CreateLog(
                                                "Auto Delete Cancelled",
                                                $"Auto Delete Cancelled for {workSpace.WorkSpId}",
                                                workSpace.WorkSpId,
                                                workSpace.Username,
                                                "System",
                                                LoggingSeverity.Info,
                                                nameof(AmazonWorkspaceLifecycleService),
                                                nameof(AutoDeleteWorkSpaces));
                                        }
                                        catch (Exception dbEx)
                                        {
                                            _loggingService.CreateErrorLog($"Error removing task for used Workspace {dbEx.Message}", 
                                                "AmazonWorkspaceLifecycleService", 
                                                nameof(AutoDeleteWorkSpaces), 
                                                LoggingSeverity.Error, 
                                                dbEx);
                                        }
                                        
                                        _amazonCoreService.WriteToFile("WorkSpace " + taskToDeleteWorkSpace.workspaceid + $" has been used, cancelling Auto delete  {System.DateTime.Now.ToString()}");
                                        _loggingService.CreateLog(
                                            "WorkSpace AutoDelete Stopped",
                                            "WorkSpace has been connected to recently, removing AutoDelete task",
                                            workSpace.WorkSpId,
                                            workSpace.Username,
                                            "System",
                                            LoggingSeverity.Warning,
                                            nameof(AmazonWorkspaceLifecycleService),
                                            nameof(AutoDeleteWorkSpaces));
                                    }
                                }

                                // Clearing the reference has no effect on the next iteration,
                                // which assigns workSpace afresh from its own query.
                                workSpace = null;
                            }
                            catch (Exception ex)
                            {
                                // This catch is per task, so an error such as a failed lookup or
                                // an exception outside the inner catches is logged and the loop
                                // moves on to the next task.
                                _amazonCoreService.WriteToFile("Error SS635 Unable to terminate workspace " + taskToDeleteWorkSpace.workspaceid + " " + ex.Message + " " + System.DateTime.Now.ToString());
                                _loggingService.CreateErrorLog(
                                    $"Error terminating WorkSpace ({taskToDeleteWorkSpace.workspaceid}) during AutoDelete: {ex.Message}",
                                    nameof(AmazonWorkspaceLifecycleService),
                                    nameof(AutoDeleteWorkSpaces),
                                    LoggingSeverity.Critical,
                                    ex);
                            }
                        }
                        // Save changes after all items are processed
                        await context.SaveChangesAsync();
                    }
                    // These assignments run whether or not the AutoDelete branch executed,
                    // including when AutoDelete is switched off and no task is read.
                    config = null;
                    settings = null;
                }
            }
            catch (Exception ex)
            {
                // This catches failures in reading configuration, in the task query and in the
                // final save. Per-task errors are caught inside the loop and never reach here.
                _loggingService.CreateErrorLog(ex.Message, nameof(AmazonWorkspaceLifecycleService), nameof(AutoDeleteWorkSpaces), LoggingSeverity.Error, ex);
                _amazonCoreService.WriteToFile("Error SS644 " + ex.Message + " " + System.DateTime.Now.ToString());
            }
            // The completion entry is written after a normal run and after the outer catch. It is
            // not written after the early return for a missing AutoDeleteEnabledDate, or when
            // DisableWorkSpaces throws.
            _amazonCoreService.WriteToFile($"SS729 AutoDelete Process Complete {System.DateTime.Now.ToString()}");
        }
    }
}
