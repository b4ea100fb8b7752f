/*
 * Runs the scheduled auto-delete pass for directory workspaces. It first reviews every pending
 * step-600 task. Tasks whose workspace is gone, or which fall before the grace window, are
 * dropped. Tasks whose user has reconnected are cancelled. For a workspace in its safety window,
 * one warning email is sent. When IsUsingAutoDelete holds, it then selects inactive and
 * never-connected workspaces, checks each one, and sends a warning before storing a new step-600
 * task, or only logs it when simulating. Otherwise, unless a required day value is missing, all
 * step-600 tasks are deleted. ExtractUsername returns the last segment of a slash-separated
 * username.
 */
using Amazon;
using Amazon.BedrockRuntime;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.ServiceQuotas;
using Amazon.ServiceQuotas.Model;
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces.Model.Internal.MarshallTransformations;
using Models;
using Models.Context;
using Models.Requests;
using Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Microsoft.AspNetCore.Http;
using Amazon.EC2;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Amazon.WorkSpacesWeb;
using System.Security.Permissions;
using static System.Runtime.InteropServices.JavaScript.JSType;
using Amazon.SimpleSystemsManagement;
using ClosedXML.Excel;
using System.Security.Principal;
using Microsoft.Extensions.Localization;
using static Services.AmazonWsm.AmazonCoreService;
using System.ComponentModel.Design;
using Amazon.AppStream;
using Amazon.DirectoryService.Model;
using Amazon.DirectoryService;
using System.Net.NetworkInformation;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using Amazon.Pricing;
using Amazon.Pricing.Model;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Amazon.BedrockRuntime;
using Hangfire;
using System.IO.Compression;
using System.Threading.Tasks;
namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
    {
        #region Process Scheduled Procedures Delete
        private async Task DisableWorkSpaces()
        {
            // Filled from two queries, one requiring a last connection and one requiring none, so
            // a workspace cannot appear in it twice.
            List<DirectoryWorkspace> workSpacesToDisable = new List<DirectoryWorkspace>();

            try
            {
                // One context serves the whole run. Tracked saves and the ExecuteDeleteAsync
                // calls, which go straight to the database without the change tracker, all share
                // it.
                using (var db = _contextFactory.CreateDbContext())
                {
                    // If there is no configuration row, the next read throws and the outer catch
                    // logs the error, so nothing is processed.
                    var configuration = db.PortalConfiguration.FirstOrDefault();
                    // Supplies the never-connected day threshold and the simulation switch used in
                    // the scheduling pass.
                    var customSettings = db.CustomSettings.FirstOrDefault();
                    
                    var autoDeleteEnabledDate = configuration.AutoDeleteEnabledDate;
                    
                    // If AutoDelete is enabled but no enabled date is set, skip processing
                    if (configuration.AutoDelete && !autoDeleteEnabledDate.HasValue)
                    {
                        _amazonCoreService.WriteToFile("AutoDelete skipped because AutoDeleteEnabledDate is not set " + DateTime.Now);
                        _loggingService.CreateErrorLog("AutoDelete skipped because AutoDeleteEnabledDate is not set", "AmazonWorkspaceLifecycleService", "DisableWorkSpaces", LoggingSeverity.Error);
                        return;
                    }
                    
                    // Set defaults for AutoDelete days if not configured
                    var autoDeleteDays = configuration.AutoDeleteDays.HasValue ? configuration.AutoDeleteDays.Value : 28;
                    var autoDeleteSafetyDays = configuration.AutoDeleteSafetyDays.HasValue ? configuration.AutoDeleteSafetyDays.Value : 7;
                    
                    // Track task IDs to remove without entity tracking
                    List<int> tasksToRemove = new List<int>();
                    
                    // All incomplete step-600 tasks are loaded into memory first, so removals and
                    // saves inside the loop do not change what the loop enumerates.
                    var pendingAutoDeleteTasks = await db.PortalTasks
                        .Where(x => x.Step == 600 && !x.Completed)
                        .ToListAsync();

                    foreach (var currentTask in pendingAutoDeleteTasks)
                    {
                        // Both values are reset for every task, because a profile override applied
                        // for one workspace would otherwise carry over to the next task.
                        autoDeleteDays = configuration.AutoDeleteDays.HasValue ? configuration.AutoDeleteDays.Value : 28;
                        autoDeleteSafetyDays = configuration.AutoDeleteSafetyDays.HasValue ? configuration.AutoDeleteSafetyDays.Value : 7;

                        try
                        {
                            // Looks the workspace up by the key stored on the task; a missing row
                            // means the task is orphaned.
                            var workSpace = await db.DirectoryWorkspaces.FindAsync(currentTask.WorkSpaceDirectoryId);

                            if (workSpace == null)
                            {
                                // WorkSpace doesn't exist anymore, track the task for removal
                                tasksToRemove.Add(currentTask.Id);
                                continue;
                            }
                            
                            if (workSpace.ApProfileId != null)
                            {
                                // The profile replaces the day values only when it sets both of
                                // them; if either is null, the portal values or defaults stay in
                                // force.
                                var provision = await db.AutoProvision.FirstOrDefaultAsync(x => x.Id == (int)workSpace.ApProfileId);

                                if (provision != null && provision.AutoDeleteDays != null && provision.AutoDeleteSafetyDays != null)
                                {
                                    //AutoDelete profile setting overwrite the portal configuration
                                    autoDeleteDays = (int)provision.AutoDeleteDays;
                                    autoDeleteSafetyDays = (int)provision.AutoDeleteSafetyDays;
                                }
                            }

                            // If AutoDelete is enabled, re-check that task falls on or after the enablement date plus the configured number
                            // of grace days. This prevents old tasks queued before enablement from being processed later.
                            if (configuration.AutoDelete && autoDeleteEnabledDate.HasValue)
                            {
                                // Taking .Date starts the grace count at midnight of the
                                // enablement day. A task with no action date is tested only
                                // against the earliest termination date.
                                var enabledDate = autoDeleteEnabledDate.Value;
                                var graceStartDate = enabledDate.Date;
                                var earliestTerminationDate = graceStartDate.AddDays((double)autoDeleteDays);
                                var minimumTaskActionDate = earliestTerminationDate.AddDays((double)autoDeleteSafetyDays);

                                // This check uses the profile day values when set, else the
                                // portal values or the 28/7 defaults. With
                                // enablement on 1 March, 28 days and 7 safety days, every task is
                                // dropped before 29 March, and so is any task whose action date
                                // falls before 5 April.
                                if (DateTime.Today < earliestTerminationDate ||
                                    (currentTask.ActionDateTime.HasValue && currentTask.ActionDateTime.Value < minimumTaskActionDate))
                                {
                                    // Only the ID is recorded; the row is deleted by the bulk
                                    // delete after the loop, not through the tracked context.
                                    tasksToRemove.Add(currentTask.Id);
                                    _amazonCoreService.WriteToFile($"AutoDelete task {currentTask.Id} removed because it " +
                                        $"falls before the enablement grace period for {workSpace.WorkSpId}. Earliest termination date: {minimumTaskActionDate:yyyy-MM-dd}");
                                    _loggingService.CreateErrorLog($"AutoDelete task for {workSpace.WorkSpId} removed because it falls before the enablement grace period. Earliest terminated date: {minimumTaskActionDate:yyyy-MM-dd}",
                                    "AmazonWorkspaceLifecycleService", "DisableWorkSpaces", LoggingSeverity.Warning);
                                    continue;
                                }
                            }


                            //if there is not a last connection date then the user has never logged in
                            var daysUnused = 0;
                            if (workSpace.LastConnect != null)
                            {
                                // Counts whole days between today and the date part of the last
                                // connection, ignoring its time. For example, a last connection on
                                // 10 March at 18:00 gives 22 on 1 April.
                                daysUnused = Convert.ToInt32((DateTime.Today - ((DateTime)workSpace.LastConnect).Date).TotalDays);
                            }
                            else if (workSpace.LastConnect == null && configuration.AutoDeleteExcludeNotConnected)
                            {
                                // The task is removed and saved at once rather than through the
                                // bulk list.
                                var tasks = db.PortalTasks.Where(x => x.Id == currentTask.Id).ToList();
                                if (tasks != null && tasks.Count > 0) { db.PortalTasks.RemoveRange(tasks); db.SaveChanges(); }
                                _loggingService.CreateErrorLog($"Auto Delete Excludes not connected as user logged in {workSpace.Username} ({workSpace.WorkSpId})", "AmazonWorkspaceLifecycleService", "DisableWorkSpaces", LoggingSeverity.Warning);
                            }

                            // Any daysUnused below the threshold cancels the task. A missing last
                            // connection leaves daysUnused at 0, so the task is removed here only
                            // when non-connected workspaces are excluded.
                            if (daysUnused < autoDeleteDays && (workSpace.LastConnect != null || configuration.AutoDeleteExcludeNotConnected)) //user has logged into workspace since delete task created so remove 600 task
                            {
                                var tasks = db.PortalTasks.Where(x => x.Id == currentTask.Id).ToList();
                                if (tasks != null && tasks.Count > 0) { db.PortalTasks.RemoveRange(tasks); db.SaveChanges(); }
                                _amazonCoreService.WriteToFile($"SS676 Auto Delete cancelled as user logged in  {workSpace.Username} {workSpace.WorkSpId} {DateTime.Now}");
                                _loggingService.CreateErrorLog($"Auto Delete cancelled as user logged in {workSpace.Username} ({workSpace.WorkSpId})", "AmazonWorkspaceLifecycleService", "DisableWorkSpaces", LoggingSeverity.Warning);
                            }
                            else if (daysUnused < autoDeleteDays + autoDeleteSafetyDays && currentTask.EmailSent == false) //user has not logged in over safety days. Send notification they are about to be deleted
                            {
                                // When the lookup yields a non-blank address, it is added as an
                                // extra recipient.
                                var alternateEmail = _amazonCoreService.AlternateEmail(workSpace.Email, db);
                                // The termination date shown comes from the task's action date; if
                                // that is null, the access throws and the per-task catch logs it.
                                var emailTemplate = new TemplatedCommunicationRequest()
                                {
                                    TemplateName = "DeleteScheduled",
                                    ToAddress = workSpace.Email,
                                    AdditionalEmails = !string.IsNullOrWhiteSpace(alternateEmail)
                                        ? new List<string> { alternateEmail }
                                        : new List<string>(),
                                    TemplateValues = new Dictionary<string, string>
                                    {
                                        { "terminationDate", currentTask.ActionDateTime.Value!.ToLongDateString() }
                                    }
                                };
                                _amazonCoreService.PopulateEmailTemplateVariables(emailTemplate, workSpace);
                                // EmailSent is set and saved only after a successful send, so a
                                // failed send is retried on the next run.
                                if (await _communicationService.SendTemplatedCommunication(emailTemplate))
                                {
                                    currentTask.EmailSent = true;
                                    await db.SaveChangesAsync();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error for one task is written to the file with the workspace's
                            // username and ID, and the loop continues with the next task.
                            var workspace = db.DirectoryWorkspaces.Find(currentTask.WorkSpaceDirectoryId);
                            _amazonCoreService.WriteToFile("SS682 Delete Check Failed for Task " + currentTask.Id + " " +
                                workspace.Username + " " + workspace.WorkSpId + " " + ex.Message + " " + DateTime.Now);
                        }
                    }
                    
                    // After processing all tasks, remove invalid ones in a single bulk operation
                    await db.PortalTasks
                        .Where(x => tasksToRemove.Contains(x.Id))
                        .ExecuteDeleteAsync();

                    // When this returns true, the scheduling pass below runs and the method
                    // returns without the final step-600 cleanup.
                    if (IsUsingAutoDelete(configuration))
                    {
                        //Start by doing workspaces that has been inactive for the set amount of days
                        var tempWorkSpacesToDisable = db.DirectoryWorkspaces.Where(x =>
                            x.Email != null &&
                            !x.SecondaryWorkSpace &&
                            x.LastConnect != null &&
                            x.LastConnect.Value.AddDays(configuration.AutoDeleteDays!.Value) < DateTime.Today)
                            .ToList();

                        // Inactive workspaces are picked using the portal AutoDeleteDays only, not
                        // profile values. With 28 days and a last connection on 1 March, the sum
                        // is 29 March, so selection starts on 30 March. Secondary workspaces and
                        // those without an email are never picked.
                        workSpacesToDisable.AddRange(tempWorkSpacesToDisable);

                        // The never-connected threshold comes from custom settings when set,
                        // otherwise from the portal AutoDeleteDays.
                        var terminateNeverConnectedDays = customSettings.TerminateNeverConnectedDays.HasValue ? 
                            customSettings.TerminateNeverConnectedDays.Value : configuration.AutoDeleteDays!.Value;

                        // Get WorkSpaces that were created more than configured days ago but have never connected
                        var oldNeverConnectedWorkSpaces = db.DirectoryWorkspaces.Where(x =>
                            x.Email != null &&
                            !x.SecondaryWorkSpace &&
                            x.LastConnect == null &&
                            x.CreateDate.HasValue &&
                            x.CreateDate.Value.AddDays(terminateNeverConnectedDays) < DateTime.Today)
                            .ToList();

                        // Never-connected workspaces are picked by creation date instead: with a
                        // 28-day threshold, one created on 1 March qualifies from 30 March.
                        workSpacesToDisable.AddRange(oldNeverConnectedWorkSpaces);

                        foreach (var w in workSpacesToDisable)
                        {
                            // Reset per workspace for the same reason as in the task loop.
                            autoDeleteDays = configuration.AutoDeleteDays.HasValue ? configuration.AutoDeleteDays.Value : 28;
                            autoDeleteSafetyDays = configuration.AutoDeleteSafetyDays.HasValue ? configuration.AutoDeleteSafetyDays.Value : 7;

                            // A skipped workspace gets an information log entry, and nothing is
                            // scheduled for it.
                            if (IsExcludedBecauseNeverConnected(configuration, w))
                            {
                                _loggingService.CreateLog("Auto Delete", $"AutoDelete for " + w.WorkSpId + " ignored due to not being connected to and system to set to exclude non connected WorkSpaces", w.WorkSpId, w.Username, "System", LoggingSeverity.Information, "AmazonWorkspaceLifecycleService", "DisableWorkSpaces");
                                continue;
                            }

                            // Check if the WorkSpace has been active for at least the configured days
                            if (HasNotReachedNeverConnectedDeleteThreshold(configuration, w, terminateNeverConnectedDays))
                            {
                                // Skipped with an information log entry; no task or email is
                                // produced.
                                _loggingService.CreateLog("Auto Delete", $"AutoDelete for " + w.WorkSpId + " ignored because WorkSpace has not reached terminate connect days threshold", w.WorkSpId, w.Username, "System", LoggingSeverity.Information, "AmazonWorkspaceLifecycleService", "DisableWorkSpaces");
                                continue;
                            }
                                
                            // Same override rule as in the task loop: the profile wins only when
                            // it sets both day values.
                            if (w.ApProfileId != null)
                            {
                                var provision = await db.AutoProvision.FirstOrDefaultAsync(x => x.Id == (int)w.ApProfileId);

                                if (provision != null && provision.AutoDeleteDays != null && provision.AutoDeleteSafetyDays != null)
                                {
                                    //AutoDelete profile setting overwrite the portal configuration
                                    autoDeleteDays = (int)provision.AutoDeleteDays;
                                    autoDeleteSafetyDays = (int)provision.AutoDeleteSafetyDays;
                                }
                            }

                            // Unlike the first pass, only autoDeleteDays is added here, not the
                            // safety days. Scheduling can therefore start once the enablement date
                            // plus the effective days has passed.
                            var enabledDate = autoDeleteEnabledDate!.Value;
                            var graceStartDate = enabledDate.Date;
                            var earliestTerminationDate = graceStartDate.AddDays((double)autoDeleteDays);
                            
                            // Skip users terminated before the enabled date plus the configured number of grace days
                            if (DateTime.Today < earliestTerminationDate)
                            {
                                continue;
                            }

                            // Skip users who were connected before the enabled date but have connected since
                            // and their last connection was within the grace period
                            if (w.LastConnect != null && ((DateTime)w.LastConnect).AddDays(autoDeleteDays) > DateTime.Today)
                            {
                                // This repeats the inactivity test with the effective days, which
                                // can differ from the portal value used by the query. With portal
                                // 28, profile 60 and a last connection 40 days ago, the workspace
                                // is selected but skipped here.
                                continue;
                            }


                            // Never-connected workspaces go past this point only when the portal
                            // does not exclude them.
                            if (w.LastConnect != null || !configuration.AutoDeleteExcludeNotConnected)
                            {
                                var directory = db.Directories.FirstOrDefault(x => x.DirectoryId == w.DirectoryId);
                                // Workspaces in a SIMPLE_AD directory are skipped; a workspace
                                // whose directory row is missing is still processed.
                                if (directory != null && directory.DirectoryType == "SIMPLE_AD")
                                {
                                    continue;
                                }

                                try
                                {
                                    // An AutoDelete tag with the value false, in any letter case,
                                    // opts the workspace out.
                                    var autodeleteDisabled = db.Tags.Any(x => x.DirectoryWorkspaceId == w.DirectoryWorkspaceId && x.TagName == "AutoDelete" && x.TagValue.ToLower() == "false");
                                    // An existing pending task blocks a second one, so a scheduled
                                    // workspace is neither emailed nor scheduled again while its
                                    // task is open.
                                    var existingTask = db.PortalTasks.Any(x => x.WorkSpaceDirectoryId == w.DirectoryWorkspaceId && x.Step == 600 && x.Completed == false);

                                    if (!autodeleteDisabled && !existingTask)
                                    {
                                        // The delete date is today's date plus the safety days;
                                        // with 7, a run on 1 April schedules 8 April.
                                        DateTime deleteDate = DateTime.Today.AddDays(autoDeleteSafetyDays);

                                        var alternateEmail = _amazonCoreService.AlternateEmail(w.Email, db);
                                        TemplatedCommunicationRequest emailTemplate = new TemplatedCommunicationRequest()
                                        {
                                            TemplateName = "DeleteScheduled",
                                            ToAddress = w.Email,
                                            AdditionalEmails = !string.IsNullOrWhiteSpace(alternateEmail)
                                                ? new List<string> { alternateEmail }
                                                : new List<string>(),
                                            TemplateValues = new Dictionary<string, string>
                                            {
                                                { "terminationDate", deleteDate.ToLongDateString() }
                                            }
                                        };

                                        // Template variables are filled from the workspace after
                                        // the base request is built, before sending.
                                        _amazonCoreService.PopulateEmailTemplateVariables(emailTemplate, w);

                                        // Auto-stop and the task happen only after the warning
                                        // email was sent. On a failed send nothing is stored, and
                                        // the workspace qualifies again on the next run. Simulation
                                        // sends no email.
                                        if (customSettings.AutoDeleteSimulate || await _communicationService.SendTemplatedCommunication(emailTemplate))
                                        {
                                            if (configuration.AutoDeleteAutoStop)
                                            {
                                                // Switching to auto-stop happens only on the path
                                                // where the warning was sent or simulation is on.
                                                await ChangeToAutoStop(w.DirectoryWorkspaceId);
                                            }

                                            // Simulation stores no task, so the existing-task
                                            // check never matches. The same workspace is reported
                                            // again on every run while it still qualifies.
                                            if (customSettings.AutoDeleteSimulate)
                                            {
                                                _amazonCoreService.WriteToFile($"WorkSpace Scheduled for Termination Simulation on {deleteDate.ToLongDateString()} {w.WorkSpId} {DateTime.Now}");
                                            }
                                            else
                                            {
                                                //Create task to schedule it to be disabled
                                                PortalTask task = new PortalTask()
                                                {
                                                    Account = w.Account,
                                                    ActionDateTime = deleteDate,
                                                    DeleteComputerObject = true,
                                                    UpdateTime = DateTime.Now,
                                                    originalcomputername = w.ComputerName,
                                                    DirectoryId = w.DirectoryId,
                                                    Initiator = "System",
                                                    message = "AutoDelete Scheduled on " + deleteDate.ToLongDateString(),
                                                    Step = 600,
                                                    workspaceid = w.WorkSpId,
                                                    WorkSpaceDirectoryId = w.DirectoryWorkspaceId,
                                                    UserName = w.Username,
                                                    EmailSent = true
                                                };
                                                // EmailSent is stored as true because the warning
                                                // has already gone out, so the task loop on later
                                                // runs will not send it again.
                                                await db.PortalTasks.AddAsync(task);
                                                await db.SaveChangesAsync();

                                                // The file entry is written only after the task has
                                                // been saved.
                                                _amazonCoreService.WriteToFile($"WorkSpace Scheduled for Termination on {deleteDate.ToLongDateString()} {w.WorkSpId} {DateTime.Now}");
                                            }

                                            // The log text differs only by a prefix, depending on
                                            // whether the run is simulated.
                                            _loggingService.CreateLog("Auto Delete", (customSettings.AutoDeleteSimulate ? "AutoDelete for simulated termination for " : "AutoDelete for ") + deleteDate.ToLongDateString(), w.WorkSpId, w.Username, "System", LoggingSeverity.Information, "AmazonWorkspaceLifecycleService", "DisableWorkSpaces");
                                        }
                                        else
                                        {
                                            // Nothing is saved, so the workspace is picked up
                                            // again on the next run.
                                            _amazonCoreService.WriteToFile($"Unable to email user to warn of Auto Delete Scheduled, Task will not be created  {DateTime.Now}");
                                        }
                                    }
                                    else if (autodeleteDisabled)
                                    {
                                        // Deletes every step-600 task for the opted-out workspace,
                                        // completed or not, directly in the database.
                                        await db.PortalTasks.Where(x => x.WorkSpaceDirectoryId == w.DirectoryWorkspaceId && x.Step == 600).ExecuteDeleteAsync();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one workspace is logged as critical, and the
                                    // loop moves on to the next workspace.
                                    _amazonCoreService.WriteToFile("SS599 Error scheduling AutoDelete " + w.WorkSpId + " " + DateTime.Now);
                                    _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceLifecycleService", "DisableWorkspaces", LoggingSeverity.Critical, ex);
                                }
                            }
                        }

                        // Returning here keeps the step-600 cleanup below from running while
                        // auto-delete is in use.
                        return;
                    }
                    else if (configuration.AutoDelete)
                    {
                        // With AutoDelete on but not in use, a missing day value stops the run
                        // without cleanup. When both values are present, execution falls through
                        // and every step-600 task is deleted.
                        if (configuration.AutoDeleteDays == null || configuration.AutoDeleteSafetyDays == null)
                        {
                            _amazonCoreService.WriteToFile("WorkSpace Auto Delete Enabled But a required Day value is missing " + DateTime.Now);
                            return;
                        }
                    }

                    //AutoDelete is not in use, so make sure remaining 600 tasks are cleaned up
                    await db.PortalTasks.Where(x => x.Step == 600).ExecuteDeleteAsync();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-task and per-workspace handlers, including a
                // missing configuration or settings row.
                _amazonCoreService.WriteToFile("Error SS600 - " + ex.Message + DateTime.Now);
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceLifecycleService", "DisableWorkspaces", LoggingSeverity.Critical, ex);
            }
        }
        
        public static string ExtractUsername(string fullUsername)
        {
            if (string.IsNullOrWhiteSpace(fullUsername))
                return string.Empty;

            string[] parts = fullUsername.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
                return fullUsername;

            return parts[parts.Length - 1];
        }
        #endregion
    }
}
