/*
 * Keeps portal task rows in the database and rebuilds the Hangfire recurring-job schedule from the
 * stored portal settings. Every method creates its own short-lived context from the factory and
 * disposes it on return, so no context or tracked entity is shared between calls. The task queries
 * filter on the Completed flag and sort by UpdateTime, and the parameterless Get also calls
 * GetLitigationStatus once for each returned task. UpdateHangFireScheduling reads
 * PortalConfiguration, CustomSettings and the AWS account rows. For each feature it either
 * registers jobs with AddOrUpdate or deletes them with RemoveIfExists, so calling it again after a
 * settings change brings the job set in line with the new settings.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Enums;
using Services.WorkspaceLatencyIngestion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Services
{
    /// <summary>
    /// Each public method stands alone and opens its own context, so callers may call them in any
    /// order and from parallel requests without sharing a context.
    /// </summary>
    public class TaskService : ITaskService
    {
        /// <summary>
        /// Used instead of an injected context so that every method gets a fresh context that it
        /// disposes at the end; entities returned from one method are not tracked by any later
        /// call.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ISchedulerService _schedulerService;
        private readonly IResourcesService _resourcesService;
        private readonly IActiveDirectoryService _activeDirectoryService;
        /// <summary>
        /// Recurring jobs are keyed by their string id: AddOrUpdate with an existing id replaces
        /// that job's method and schedule, and RemoveIfExists with an unknown id does nothing.
        /// </summary>
        private readonly IRecurringJobManager _jobManager;
        private readonly IAnomalyDetectionService _anomalyDetectionServiceV2;
        private readonly IWorkspaceLatencyIngestionService _workspaceLatencyIngestionService;
        public TaskService(ISchedulerService schedulerService, IResourcesService resourcesService,
                         IDbContextFactory<WsmContext> contextFactory, IActiveDirectoryService activeDirectoryService,
                           IRecurringJobManager jobManager,IAnomalyDetectionService anomalyDetectionServiceV2, IWorkspaceLatencyIngestionService workspaceLatencyIngestionService)
        {
            _contextFactory = contextFactory;
            _schedulerService = schedulerService;
            _resourcesService = resourcesService;
            _activeDirectoryService = activeDirectoryService;
            _jobManager = jobManager;
            _anomalyDetectionServiceV2 = anomalyDetectionServiceV2;
            _workspaceLatencyIngestionService = workspaceLatencyIngestionService;
        }

        /// <summary>
        /// The Count predicate is translated into a single database count, so no task rows are
        /// loaded into memory.
        /// </summary>
        public int GetIncompleteTasksCount()
        {
            using var db = _contextFactory.CreateDbContext();

            return db.PortalTasks.Count(x => !x.Completed);
        }

       

        /// <summary>
        /// True as soon as any one AWS account row has CostOptimizer set. UpdateHangFireScheduling
        /// uses this to decide whether the cost_estimator job exists.
        /// </summary>
        public bool GetCOInUse()
        {
            using var db = _contextFactory.CreateDbContext();
            return db.AWSAccounts.Any(x => x.CostOptimizer == true);
        }


        /// <summary>
        /// Returns the same instance it was given, after the save, so values the store generates
        /// and EF writes back, such as keys, can be read from the returned object.
        /// </summary>
        public async Task<PortalTask> Add(PortalTask task)
        {
            using var db = _contextFactory.CreateDbContext();
            db.PortalTasks.Add(task);
            await db.SaveChangesAsync();
            return task;
        }


        public async Task<List<PortalTask>> Get()
        {
            using var db = _contextFactory.CreateDbContext();

            // Cutoff for recently finished tasks. Example: at 12:00 UTC the cutoff is 06:00 UTC,
            // so a task completed at 06:00 is kept and one completed at 05:59 is dropped.
            var completedWithin6Hours = DateTime.UtcNow.AddHours(-6);

            // Open tasks are always returned. Completed tasks are returned only if they have a
            // completion time at or after the cutoff, so a completed task with no
            // CompletedDateTime never appears. Results run from the oldest UpdateTime to the
            // newest.
            var result = await db.PortalTasks
                .Where(x => !x.Completed ||
                            (x.Completed && x.CompletedDateTime.HasValue &&
                             x.CompletedDateTime >= completedWithin6Hours))
                .OrderBy(x => x.UpdateTime)
                .ToListAsync();

            // Each task causes one more lookup, each in a new context, so a list of N tasks costs
            // N extra queries after the main one.
            foreach (var task in result)
            {
                // A task with no directory id is looked up as directory 0. Unless a directory with
                // id 0 exists, that lookup gives false.
                task.LitigationHoldStatus = await GetLitigationStatus(task.WorkSpaceDirectoryId.GetValueOrDefault());
            }

            return result;
        }

        /// <summary>
        /// Only open tasks for the given directory. Unlike the parameterless overload, it leaves
        /// out recently completed tasks and does not fill LitigationHoldStatus.
        /// </summary>
        public async Task<List<PortalTask>> Get(int workSpaceDirectoryId)
        {
            using var db = _contextFactory.CreateDbContext();

            return await db.PortalTasks
                .Where(x => !x.Completed && x.WorkSpaceDirectoryId == workSpaceDirectoryId)
                .OrderBy(x => x.UpdateTime)
                .ToListAsync();
        }

        /// <summary>
        /// A directory id that matches no row gives false rather than an error, so callers cannot
        /// tell "no hold" apart from "no such directory".
        /// </summary>
        public async Task<bool> GetLitigationStatus(int workSpaceDirectoryId)
        {
            using var db = _contextFactory.CreateDbContext();

            var directory = await db.DirectoryWorkspaces
                .FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == workSpaceDirectoryId);

            return directory != null && directory.LitigationHold;
        }

        /// <summary>
        /// Matches on workspace id and step whether or not the task is completed, and returns an
        /// empty list when nothing matches.
        /// </summary>
        public async Task<List<PortalTask>> Get(string workSpaceId, int step)
        {
            using var db = _contextFactory.CreateDbContext();

            var tasks = await db.PortalTasks.Where(x => x.workspaceid == workSpaceId && x.Step == step).ToListAsync();

            return tasks;
        }

        /// <summary>
        /// FindAsync looks up by primary key. Because the context is new, it always goes to the
        /// database instead of finding an already-tracked entity.
        /// </summary>
        public async Task Delete(int id)
        {
            using var db = _contextFactory.CreateDbContext();

            var task = await db.PortalTasks.FindAsync(id);

            db.PortalTasks.Remove(task);

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// RemoveRange attaches the given entities to this fresh context and marks them Deleted, so
        /// only their keys matter to the delete. An empty list saves nothing.
        /// </summary>
        public async Task Delete(List<PortalTask> tasks)
        {
            using var db = _contextFactory.CreateDbContext();
            db.PortalTasks.RemoveRange(tasks);
            await db.SaveChangesAsync();
        }



        /// <summary>
        /// Rebuilds the recurring-job set. When isDisabled is true, it deletes the feature jobs and
        /// returns early. Otherwise it adds or removes each job according to PortalConfiguration
        /// and CustomSettings. The two system jobs registered at the top exist in both cases.
        /// </summary>
        public async Task UpdateHangFireScheduling(bool isDisabled)
        {
            var instanceId = Amazon.Util.EC2InstanceMetadata.InstanceId;


            // Remove old jobs if they exist
            _jobManager.RemoveIfExists("update-workspace-pricing");

            // Add new job
            _jobManager.AddOrUpdate(
                  "system-tasks",
                  () => _schedulerService.UpdateLicenseUsage(),
                  "0 */4 * * *",
                  new RecurringJobOptions
                  {
                      TimeZone = TimeZoneInfo.Local
                  });

            // Like system-tasks, this job is registered before the isDisabled check, so it keeps
            // running even when all other scheduling is switched off.
            _jobManager.AddOrUpdate(
                "log-cleanup",
                () => _schedulerService.CleanupLogs(),
                "0 1 * * *",  // 1am daily
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });


            // The context is opened only after the settings-independent jobs are in place. It
            // stays open for the rest of the method and is also used to save new CustomSettings
            // and the auto-delete date.
            using var db = _contextFactory.CreateDbContext();
            var config = await db.PortalConfiguration.FirstOrDefaultAsync();
            var cs = await db.CustomSettings.FirstOrDefaultAsync();
            // Password checks cover only accounts that have both WorkSpaces and AD integration.
            // The second list, with all WorkSpaces accounts, drives the per-account update jobs,
            // and the third drives the AppStream jobs.
            var awsAccounts = await db.AWSAccounts.Where(x => x.WorkSpaces == true && x.ADIntegrated == true).ToListAsync();
            var workSpacesAccounts = await db.AWSAccounts.Where(x => x.WorkSpaces == true).ToListAsync();
            var appStreamAccounts = await db.AWSAccounts.Where(x => x.AppStream == true).ToListAsync();

            var updateCron = config.ServiceUpdateFrequency < 60 ? "*/" + (config.ServiceUpdateFrequency + 3) + " * * * *" : "0 * * * *";


            // With no CustomSettings row, a default one is created and saved at once. The cs flags
            // read later in this method then come from that row, so a first run leaves every
            // cs-driven optional job removed except those whose defaults turn them on.
            if (cs == null)
            {
                var entity = new CustomSettings
                {
                    PasswordExpiryDays = 7,
                    PasswordExpirySimulate = false,
                    AutoDeleteSimulate = false,
                    GetAlterateEmailFromAD=false,
                    CustomKMSKey=false
                };
                cs = entity;
                db.CustomSettings.Add(cs);
                await db.SaveChangesAsync();
            }

            // Disabled mode: every feature job id that this method can create is removed,
            // including per-account ids built the same way as in the add branch. Then the method
            // returns before any feature job is registered.
            if (isDisabled)
            {
                _jobManager.RemoveIfExists("check-tasks");
                _jobManager.RemoveIfExists("update-directories-bundles");
                _jobManager.RemoveIfExists("update-ip-cache");
                _jobManager.RemoveIfExists("syncAdGroups");
                _jobManager.RemoveIfExists("update-computer-description");
                _jobManager.RemoveIfExists("auto-delete");
                _jobManager.RemoveIfExists("mark-for-deletion");
                _jobManager.RemoveIfExists("set-as-timeout");
                _jobManager.RemoveIfExists("auto-provision");
                _jobManager.RemoveIfExists("create-mmr");
                _jobManager.RemoveIfExists("reboot-unhealthy");
                _jobManager.RemoveIfExists("cost_estimator");
                _jobManager.RemoveIfExists("get-charge-data");
                _jobManager.RemoveIfExists("update-orphans");
                _jobManager.RemoveIfExists("update-tags");
                _jobManager.RemoveIfExists("scheduleAutoReboot");
                _jobManager.RemoveIfExists("workspace-web-log-consumption");
                _jobManager.RemoveIfExists("dynamicAppFiles");
                _jobManager.RemoveIfExists("update-pool-sessions");
                _jobManager.RemoveIfExists("send-activity");
                _jobManager.RemoveIfExists("alternative-email");
                _jobManager.RemoveIfExists("sync-ad-groups");
                _jobManager.RemoveIfExists("update-cloudwatch-metrics");
                _jobManager.RemoveIfExists("process-temp-workspaces");
                _jobManager.RemoveIfExists("autoprovision-terminate");
                _jobManager.RemoveIfExists("workspaces-start-schedule-processor");
                _jobManager.RemoveIfExists("send-diagnostics");
                _jobManager.RemoveIfExists("sync-ec2");
                _jobManager.RemoveIfExists("reset-ec2-schedules");
                _jobManager.RemoveIfExists("update-pricing");
                _jobManager.RemoveIfExists("update-appstream-sessions");
                _jobManager.RemoveIfExists("send-reminder-emails");
                _jobManager.RemoveIfExists("sync-app-groups");
                _jobManager.RemoveIfExists("seed-region-locations");
                _jobManager.RemoveIfExists("Anomoly_Detection_LatencyFetch");
                _jobManager.RemoveIfExists("Anomoly_Detection_AggregationV2");
                _jobManager.RemoveIfExists("Anomoly_Detection_Baseline");
                _jobManager.RemoveIfExists("Anomoly_Detection_Aggregation_Cohort");
                _jobManager.RemoveIfExists("Anomoly_Detection_Aggregation_Detect");
                _jobManager.RemoveIfExists("Anomoly_Alert_Cleanup");
                // Ids are built as the same prefix plus AccountId as in the add loops further
                // down. The two must stay in step, or a disabled run leaves old per-account jobs
                // behind.
                foreach (var account in awsAccounts)
                    _jobManager.RemoveIfExists("check-passwords-" + account.AccountId);

                foreach (var account in workSpacesAccounts)
                {
                    _jobManager.RemoveIfExists("update-" + account.AccountId);
                    _jobManager.RemoveIfExists("autoreboot-" + account.AccountId);
                }


                foreach (var account in appStreamAccounts)
                {
                    _jobManager.RemoveIfExists("appstreamupdate-" + account.AccountId);
                    _jobManager.RemoveIfExists("appstreamupdateusage-" + account.AccountId);
                    _jobManager.RemoveIfExists("appstreamupdatesession-" + account.AccountId);
                }

                // Leaving here skips every feature registration below. system-tasks and
                // log-cleanup, registered earlier, stay in place.
                return;
            }

            // This overload takes a queue name, so the job is put on the "aws-api" queue. Only
            // Hangfire servers that listen on that queue pick it up, and every job here that names
            // "aws-api" shares that queue.
            _jobManager.AddOrUpdate(
                "update-directories-bundles", "aws-api",
                () => _schedulerService.UpdateDirectoriesAndBundles(CancellationToken.None), "37 */4 * * *",
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

            _jobManager.AddOrUpdate(
            "check-tasks",
            () => _schedulerService.CheckTasks(),
            "*/17 * * * *",
              new RecurringJobOptions
              {
                   TimeZone = TimeZoneInfo.Local
               });

         
            _jobManager.AddOrUpdate(
               "process-temp-workspaces", "aws-api",
                    () => _schedulerService.ProcessTemporaryWorkspaces(),
                   "30 5 * * *",
                   new RecurringJobOptions
                   {
                        TimeZone = TimeZoneInfo.Local
                    });

            _jobManager.AddOrUpdate(
                    "seed-region-locations",
                    () => _resourcesService.SeedRegionLocationData(),
                    "0 2 * * SUN",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

            // Runs at 04:00 on the 1st and the 14th of each month.
            _jobManager.AddOrUpdate(
                    "update-pricing", "aws-api",
                    () => _schedulerService.UpdatePricing(),
                    "0 4 1,14 * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

            _jobManager.AddOrUpdate(
                    "update-cloudwatch-metrics", "aws-api",
                    () => _schedulerService.UpdateCloudWatchMetrics(),
                    "*/12 * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

            _jobManager.AddOrUpdate(
                    "autoprovision-terminate", "aws-api",
                    () => _schedulerService.TerminateAutoProvision(),
                    "0 2 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

            // The generic form makes Hangfire resolve IWorkSpacesStartService through its job
            // activator each time the job runs, rather than using a service captured here. No
            // RecurringJobOptions are passed, so this schedule uses Hangfire's default time zone
            // (UTC) and not local time like the other jobs.
            _jobManager.AddOrUpdate<IWorkSpacesStartService>(
                "workspaces-start-schedule-processor",
                x => x.ProcessDueSchedules(),
                "*/5 * * * *");

           

            // From here on, each optional feature follows the same pattern: when the setting is
            // on, AddOrUpdate (re)creates the job, and when it is off, RemoveIfExists deletes any
            // copy left from an earlier run.
            if (cs.SendDiagnostics)
            {
                _jobManager.AddOrUpdate(
                    "send-diagnostics",
                    () => _schedulerService.SendDiagnostics(),
                    "30 * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                _jobManager.RemoveIfExists("send-diagnostics");
            }

            if (config.GeoLocationEnabled)
            {
                _jobManager.AddOrUpdate(
                   "update-ip-cache",
                   () => _schedulerService.PopulateLocationData(),
                   "0 3 * * SUN",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("update-ip-cache");
            }

            // Both EC2 jobs depend on the same setting and are added or removed together.
            if (cs.WorkspaceEc2)
            {
                _jobManager.AddOrUpdate(
                "sync-ec2", "aws-api",
                () => _schedulerService.SyncEc2Instances(),
                "*/11 * * * *",
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

                _jobManager.AddOrUpdate(
                "reset-ec2-schedules",
                () => _schedulerService.ResetEc2Schedules(),
                "59 11 * * *",
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });
            }
            else
            {
                _jobManager.RemoveIfExists("sync-ec2");
                _jobManager.RemoveIfExists("reset-ec2-schedules");
            }

            // Group sync runs when either Applications or DynamicApps is on, and is removed only
            // when both are off.
            if (config.Applications || config.DynamicApps)
            {
                _jobManager.AddOrUpdate(
                "sync-app-groups",
                () => _schedulerService.SyncGroups(),
                "30 4 * * *",
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

            }
            else
            {
                _jobManager.RemoveIfExists("sync-app-groups");
            }

            if (cs.GetAlterateEmailFromAD)
            {
                if (cs.UpdateFrequency < 120 && cs.UpdateFrequency > 0)
                {
                    _jobManager.AddOrUpdate(
                    "alternative-email",
                    () => _schedulerService.UpdateAlternateEmails(),
                    "*/" + cs.UpdateFrequency + " * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
                }
                else
                {
                    _jobManager.AddOrUpdate(
                    "alternative-email",
                    () => _schedulerService.UpdateAlternateEmails(),
                    "0 4 * * */1",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
                }
            }
            else
            {
                _jobManager.RemoveIfExists("alternative-email");
            }

            if (config.UpdateComputerDescription)
            {
                _jobManager.AddOrUpdate(
                "update-computer-description",
                () => _activeDirectoryService.AdWorkSpaceDescription(),
                "30 19 * * *",
                new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });
            }
            else
            {
                _jobManager.RemoveIfExists("update-computer-description");
            }

            if (config.ActivityReporting)
            {
                _jobManager.AddOrUpdate(
                 "send-activity",
                 () => _schedulerService.SendActivityLog(),
                 "0 3 * * *",
                 new RecurringJobOptions
                 {
                     TimeZone = TimeZoneInfo.Local
                 });
            }
            else
            {
                _jobManager.RemoveIfExists("send-activity");
            }

           

            // The first time auto-delete is seen enabled, today's local date is stored as
            // AutoDeleteEnabledDate. A date that is already set is never overwritten, so it keeps
            // the day the feature was first switched on.
            if (config.AutoDelete)
            {
                if (!config.AutoDeleteEnabledDate.HasValue)
                {
                    try
                    {
                        config.AutoDeleteEnabledDate = DateTime.Today;
                        await db.SaveChangesAsync();
                    }
                    catch
                    {
                        // Ignore, might of been saved already by another instance completing the add of records first
                    }
                }

                _jobManager.AddOrUpdate(
                  "auto-delete", "aws-api",
                  () => _schedulerService.AutoDeleteWorkSpaces(),
                  "0 4 * * *",
                  new RecurringJobOptions
                  {
                      TimeZone = TimeZoneInfo.Local
                  });
            }
            else
            {
                // Turning auto-delete off removes both its own job and mark-for-deletion.
                _jobManager.RemoveIfExists("mark-for-deletion");
                _jobManager.RemoveIfExists("auto-delete");
            }

            if (config.GlobalAST)
            {
                _jobManager.AddOrUpdate(
                  "set-as-timeout", "aws-api",
                  () => _schedulerService.UpdateASTimeout(),
                  "30 23 * * *",
                  new RecurringJobOptions
                  {
                      TimeZone = TimeZoneInfo.Local
                  });
            }
            else
            {
                _jobManager.RemoveIfExists("set-as-timeout");
            }

            if (config.AutoProvision)
            {
                config.APFrequency = config.APFrequency == 0 ? 15 : config.APFrequency;
                var cron = "*/" + Math.Min(config.APFrequency, 59) + " * * * *";
                _jobManager.AddOrUpdate(
                   "auto-provision", "aws-api",
                   () => _schedulerService.AutoProvision(),
                   cron,
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("auto-provision");
            }

            if (cs.MMR)
            {
                config.APFrequency = config.APFrequency == 0 ? 15 : config.APFrequency;
                // Uses the same defaulted frequency plus one minute, so the MMR job fires on a
                // different step from auto-provision. With 15, auto-provision runs at 0, 15, 30
                // and 45, MMR runs at 0, 16, 32 and 48, and the two coincide only at minute 0.
                var cron = "*/" + (Math.Min(config.APFrequency, 59) + 1) + " * * * *";
                _jobManager.AddOrUpdate(
                   "create-mmr", "aws-api",
                   () => _schedulerService.CreateMMR(),
                   cron,
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("create-mmr");
            }

            if (config.UnhealthyReboot)
            {
                _jobManager.AddOrUpdate(
                   "reboot-unhealthy", "aws-api",
                   () => _schedulerService.CheckUnHealthy(),
                   "*/10 * * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("reboot-unhealthy");
            }

            // GetCOInUse opens a second context of its own; the one held by this method is not
            // used for that check.
            if (GetCOInUse())
            {
                _jobManager.AddOrUpdate(
                   "cost_estimator", "aws-api",
                   () => _schedulerService.GetAllHours(),
                   "15 3 * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("cost_estimator");
            }

            // The foreach variable is new in each iteration, so each lambda captures its own
            // account. Hangfire records the AccountId value in the job at registration, giving one
            // check-passwords job per account with the same 04:30 schedule.
            foreach (var account in awsAccounts)
            {
                var job = "check-passwords-" + account.AccountId;
                _jobManager.AddOrUpdate(
                   job,
                   () => _schedulerService.CheckPasswords(account.AccountId),
                   "30 4 * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }

            // The per-account update jobs and the daily charge, orphan and tag jobs are only added
            // when the WorkSpaces feature is on.
            if (config.WorkSpaces)
            {
                foreach (var account in workSpacesAccounts)
                {
                    var job = "update-" + account.AccountId;
                    _jobManager.AddOrUpdate(
                       job, "aws-api",
                       () => _schedulerService.UpdateWorkSpaces(account.AccountId),
                       updateCron,
                       new RecurringJobOptions
                       {
                           TimeZone = TimeZoneInfo.Local
                       });

                    // Inside the per-account loop, any per-account autoreboot job is removed, and
                    // one shared scheduleAutoReboot job is (re)registered. Each pass repeats the
                    // same id, so three accounts give three removals but still only one job, which
                    // runs at minute 1 of every hour.
                    if (config.Reboot)
                    {
                        var autoRebootJobId = "autoreboot-" + account.AccountId;
                        _jobManager.RemoveIfExists(autoRebootJobId);
                        _jobManager.AddOrUpdate(
                            "scheduleAutoReboot", "aws-api",
                            () => _schedulerService.RebootAllWorkSpaces(),
                            "1 */1 * * *",
                            new RecurringJobOptions
                            {
                                TimeZone = TimeZoneInfo.Local
                            });
                    }
                    else
                    {
                        _jobManager.RemoveIfExists("scheduleAutoReboot");
                    }

                }


                // Registered once after the loop, not per account. These three jobs do not take an
                // account id.
                _jobManager.AddOrUpdate(
                    "get-charge-data", "aws-api",
                    () => _schedulerService.UpdateChargeDataAsync(),
                    "30 6 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });

                _jobManager.AddOrUpdate(
                   "update-orphans", "aws-api",
                   () => _schedulerService.UpdateOrphans(),
                   "30 3 * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });

                // Cron.Daily is Hangfire's helper for once a day at midnight, read here in local
                // time.
                _jobManager.AddOrUpdate(
                    "update-tags", "aws-api",
                    () => _schedulerService.UpdateTags(),
                    Cron.Daily,
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }

            // From here, the gating settings come from CustomSettings (cs) or PortalConfiguration
            // (config) as written. The two objects are separate rows, so a flag must be changed in
            // the right one to take effect.
            if (cs.WorkspaceWeb)
            {
                _jobManager.AddOrUpdate(
             "workspace-web-log-consumption",
              () => _schedulerService.ConsumeWorkspaceWebUserLogs(),
              "*/13 * * * *",
              new RecurringJobOptions
              {
                  TimeZone = TimeZoneInfo.Local
              });
            }
            else
            {
                _jobManager.RemoveIfExists("workspace-web-log-consumption");
            }

            if (cs.EnableEmailReminders)
            {
                _jobManager.AddOrUpdate(
                 "send-reminder-emails",
                 () => _schedulerService.SendEmailReminders(),
                 "0 11 * * *",
                 new RecurringJobOptions
                 {
                     TimeZone = TimeZoneInfo.Local
                 });
            }
            else
            {
                _jobManager.RemoveIfExists("send-reminder-emails");
            }

            if (cs.WorkspacesPools)
            {
                _jobManager.AddOrUpdate(
                    "update-pool-sessions", "aws-api",
                    () => _schedulerService.UpdatePoolSessionData(),
                   "*/8 * * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("update-pool-sessions");
            }

            if (config.AppStream)
            {
                _jobManager.AddOrUpdate(
                    "update-appstream-sessions", "aws-api",
                    () => _schedulerService.UpdateAppStreamSessions(),
                   "*/7 * * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });
            }
            else
            {
                _jobManager.RemoveIfExists("update-appstream-sessions");
            }

            if (config.EnableAdGroupSync)
            {
                _jobManager.AddOrUpdate(
                    "sync-ad-groups",
                     () => _schedulerService.SyncAdGroups(),
                     "*/30 * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                _jobManager.RemoveIfExists("sync-ad-groups");
            }

            // Three jobs per AppStream account: fleets at minute 30 of each hour, usage every 5
            // minutes, and sessions daily at 05:30. Their id prefixes must match the ones removed
            // in the disabled branch.
            if (config.AppStream)
            {
                foreach (var account in appStreamAccounts)
                {
                    _jobManager.AddOrUpdate(
                       "appstreamupdate-" + account.AccountId,
                       "aws-api",
                       () => _schedulerService.UpdateFleets(account.AccountId),
                       "30 * * * *",
                       new RecurringJobOptions
                       {
                           TimeZone = TimeZoneInfo.Local
                       });

                    _jobManager.AddOrUpdate(
                        "appstreamupdateusage-" + account.AccountId,
                        "aws-api",
                        () => _schedulerService.UpdateFleetUsageData(account.AccountId),
                        "*/5 * * * *",
                        new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });

                    _jobManager.AddOrUpdate(
                        "appstreamupdatesession-" + account.AccountId,
                        "aws-api",
                        () => _schedulerService.UpdateSessionData(account.AccountId),
                        "30 5 * * *",
                        new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                }

                // Dynamic app files need both AppStream and DynamicApps. If either is off, the job
                // is removed through one of the two else branches.
                if (config.DynamicApps)
                {
                    _jobManager.AddOrUpdate(
                        "dynamicAppFiles",
                        () => _schedulerService.CreateASFiles(),
                        "*/10 * * * *",
                        new RecurringJobOptions
                        {
                            TimeZone = TimeZoneInfo.Local
                        });
                }
                else
                {
                    _jobManager.RemoveIfExists("dynamicAppFiles");
                }
            }
            else
            {
                _jobManager.RemoveIfExists("dynamicAppFiles");
            }

            var from = Environment.MachineName;

            if (cs.LatencyFetchIntervalMinutes != null && cs.LatencyFetchIntervalMinutes.Value > 0)
            {
                _jobManager.AddOrUpdate(
                    "Anomoly_Detection_LatencyFetch",
                    () => _workspaceLatencyIngestionService.IngestAsync(CancellationToken.None),
                    "*/" + (cs.LatencyFetchIntervalMinutes.Value + 1) + " * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                _jobManager.RemoveIfExists("Anomoly_Detection_LatencyFetch");
            }

            // When anomaly detection is off, the else branch also removes the latency fetch job.
            // It runs after the registration above, so with detection off the fetch job ends up
            // removed whatever its interval.
            if (cs.EnableAnomolyDetection)
            {
                // Minute 0, 16, 32 and 48 of each hour. The baseline job runs at minute 40 and the
                // cohort job at minute 5, so the steps are spread across the hour.
                _jobManager.AddOrUpdate(
                               "Anomoly_Detection_AggregationV2",
                               () => _anomalyDetectionServiceV2.RunAggregateStatsAsync(),
                               "*/16 * * * *",
                               new RecurringJobOptions
                               {
                                   TimeZone = TimeZoneInfo.Local
                               });

                _jobManager.AddOrUpdate(
                    "Anomoly_Detection_Baseline",
                    () => _anomalyDetectionServiceV2.RunUpdateBaselinesAsync(),
                    "40 * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
                _jobManager.AddOrUpdate(
                   "Anomoly_Detection_Aggregation_Cohort",
                   () => _anomalyDetectionServiceV2.RunUpdateCohortsAsync(),
                   "5 * * * *",
                   new RecurringJobOptions
                   {
                       TimeZone = TimeZoneInfo.Local
                   });

                // "7-59/15" starts at minute 7 and steps by 15, giving minutes 7, 22, 37 and 52.
                // These never fall on the same minutes as the aggregation runs at 0, 16, 32 and
                // 48.
                _jobManager.AddOrUpdate(
                    "Anomoly_Detection_Aggregation_Detect",
                    () => _anomalyDetectionServiceV2.RunDetectAnomaliesAsync(),
                    "7-59/15 * * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });



                // Daily alert cleanup at 22:00 local time.
                _jobManager.AddOrUpdate(
                    "Anomoly_Alert_Cleanup",
                    () => _anomalyDetectionServiceV2.CleanupAlertsJob(),
                    "0 22 * * *",
                    new RecurringJobOptions
                    {
                        TimeZone = TimeZoneInfo.Local
                    });
            }
            else
            {
                _jobManager.RemoveIfExists("Anomoly_Detection_AggregationV2");
                _jobManager.RemoveIfExists("Anomoly_Detection_Baseline");
                _jobManager.RemoveIfExists("Anomoly_Detection_Aggregation_Cohort");
                _jobManager.RemoveIfExists("Anomoly_Detection_Aggregation_Detect");
                _jobManager.RemoveIfExists("Anomoly_Alert_Cleanup");
                _jobManager.RemoveIfExists("Anomoly_Detection_LatencyFetch");
                
            }

        }
    }
}
