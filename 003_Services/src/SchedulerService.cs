/*
 * Exposes scheduled background jobs as thin entry points, each awaiting one or two calls on
 * injected services. Many carry Hangfire's Queue attribute, which routes them to the "aws-api"
 * queue, plus AwsSchedulerLock and LoadGuardShouldSkip attributes keyed by strings. A few methods
 * do their own work. UpdateLicenseUsage counts usage, reports it to the licensing endpoint and
 * prunes old stats. SendDiagnostics gathers last-hour counts and posts them. UpdateWorkSpaces
 * times its run and feeds the minutes to UpdateFrequency, which stores them in the portal
 * configuration. Each database-touching method creates its own context from the factory.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Services.Helpers;
using Models;
using Models.Context;
using Models.Helpers;
using Services.AmazonWsm;
using Hangfire;
using Hangfire.Storage;
using Models.Dto;
using Microsoft.EntityFrameworkCore;
using Models.AnomalyDetection;

namespace Services
{
    public class SchedulerService : ISchedulerService
    {
        private readonly IActiveDirectoryService _activeDirectoryService;
        private readonly IAmazonAppStreamService _amazonAppStreamService;
        private readonly IAmazonCloudWatchService _amazonCloudWatchService;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IAmazonEc2Service _amazonEc2Service;
        private readonly IAmazonWorkspaceCommunicationService _amazonWorkspaceCommunicationService;
        private readonly IAmazonWorkspaceLifecycleService _amazonWorkspaceLifecycleService;
        private readonly IAmazonWorkspaceMonitoringService _amazonWorkspaceMonitoringService;
        private readonly IAmazonWorkspaceProvisioningService _amazonWorkspaceProvisioningService;
        private readonly IAmazonWorkspaceTaggingService _amazonWorkspaceTaggingService;
        private readonly IAmazonWorkspaceUpdateService _amazonWorkspaceUpdateService;
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly ILoggingService _loggingService;
        private readonly UserRoleService _userRoleService;
        private readonly IWorkspacesPooledService _workspacesPooledService;
        private readonly IWorkspacesService _workspacesService;
        private readonly IWorkspacesWebService _workspacesWebService;
        private readonly IStatusService _statusService;

        /// <summary>
        /// Most Amazon-facing services are read as properties of the one factory rather than
        /// injected separately; the rest come straight from the container. The fields are readonly,
        /// so each job works against the instances resolved when this scheduler was built.
        /// </summary>
        public SchedulerService(IAmazonServiceFactory amazonServiceFactory, IWorkspacesPooledService workspacesPooledService,
            IWorkspacesWebService workspacesWebService, IDbContextFactory<WsmContext> contextFactory,
            IActiveDirectoryService activeDirectoryService, IWorkspacesService workspacesService, ILoggingService loggingService,
            UserRoleService userRoleService, IBackgroundLoadGuardService backgroundLoadGuardService, IStatusService statusService)
        {
            _amazonAppStreamService = amazonServiceFactory.AmazonAppStreamService;
            _workspacesPooledService = workspacesPooledService;
            _amazonWorkspaceUpdateService = amazonServiceFactory.AmazonWorkspaceUpdateService;
            _amazonWorkspaceLifecycleService = amazonServiceFactory.AmazonWorkspaceLifecycleService;
            _amazonWorkspaceProvisioningService = amazonServiceFactory.AmazonWorkspaceProvisioningService;
            _amazonWorkspaceMonitoringService = amazonServiceFactory.AmazonWorkspaceMonitoringService;
            _amazonWorkspaceCommunicationService = amazonServiceFactory.AmazonWorkspaceCommunicationService;
            _amazonCloudWatchService = amazonServiceFactory.AmazonCloudWatchService;
            _amazonWorkspaceTaggingService = amazonServiceFactory.AmazonWorkspaceTaggingService;
            _amazonEc2Service = amazonServiceFactory.AmazonEc2Service;
            _workspacesWebService = workspacesWebService;
            _amazonCoreService = amazonServiceFactory.AmazonCoreService;
            _workspacesService = workspacesService;
            _contextFactory = contextFactory;
            _activeDirectoryService = activeDirectoryService;
            _loggingService = loggingService;
            _userRoleService = userRoleService;
            _statusService = statusService;
        }

        /// <summary>
        /// Uses the same AwsSchedulerLock key, "wsm:aws-scheduler", as most AWS jobs below, with 15
        /// * 60 = 900 as the second argument. A few jobs use "wsm:appstream-scheduler" or
        /// "wsm:cloudwatch-scheduler" instead, so they do not share this key.
        /// </summary>
        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task TestAwsSchedulerLock(string runId)
        {
            // The machine name goes into both log entries and both console lines, so runs on
            // different machines can be told apart by RunId and Server.
            var machine = Environment.MachineName;

            // Log the moment this server attempts to enter
            _loggingService.CreateLog("AWS Lock Test",
                $"WAIT/START candidate. RunId={runId}, Server={machine}, Time={DateTime.UtcNow:O}",
                null, string.Empty, "System", LoggingSeverity.Info, nameof(SchedulerService), nameof(TestAwsSchedulerLock), LogSource.Jobs);

            Console.WriteLine($"LOCK ENTERED: {runId} on {machine} at {DateTime.UtcNow:O}");

            // Keep the lock long enough to test competition. Adjust as needed.
            await Task.Delay(TimeSpan.FromSeconds(20));

            Console.WriteLine($"LOCK EXITING: {runId} on {machine} at {DateTime.UtcNow:O}");

            // Pairs with the first entry by RunId. The gap between the two timestamps shows how
            // long this run stayed inside the method, roughly the 20-second delay plus logging
            // time.
            _loggingService.CreateLog("AWS Lock Test",
                $"FINISHED. RunId={runId}, Server={machine}, Time={DateTime.UtcNow:O}",
                null, string.Empty, "System", LoggingSeverity.Info, nameof(SchedulerService), nameof(TestAwsSchedulerLock), LogSource.Jobs);
        }

        /// <summary>
        /// Has no Queue attribute, so Hangfire places it on its default queue unless it is enqueued
        /// elsewhere. It also carries no lock or skip attribute.
        /// </summary>
        public async Task AutoDeleteWorkSpaces()
        {
            await _amazonWorkspaceLifecycleService.AutoDeleteWorkSpaces();           
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task AutoProvision()
        {
            await _amazonWorkspaceProvisioningService.AutoProvision();
        }

        /// <summary>
        /// ArgumentName points the attribute at the accountId parameter, so this job's skip check
        /// has access to the account being processed.
        /// </summary>
        [LoadGuardShouldSkip("check-passwords", ArgumentName = "accountId")]
        public async Task CheckPasswords(string accountId)
        {
            await _amazonWorkspaceUpdateService.CheckPasswords(accountId);
        }

        public async Task CheckTasks()
        {
            await _amazonWorkspaceLifecycleService.CheckTasks();
        }

        /// <summary>
        /// This is the only job here that takes a CancellationToken. It is passed straight through
        /// to the update service; Hangfire supplies the token when it runs the job.
        /// </summary>
        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task UpdateDirectoriesAndBundles(CancellationToken cancellationToken)
        {
            await _amazonWorkspaceUpdateService.UpdateDirectoriesAndBundles(cancellationToken);
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task CheckUnHealthy()
        {
            await _amazonWorkspaceMonitoringService.CheckUnHealthy();
        }

        [LoadGuardShouldSkip("log-cleanup")]
        public async Task CleanupLogs()
        {
            await _loggingService.LogCleanup();
        }

        [LoadGuardShouldSkip("workspace-web-log-consumption")]
        public async Task ConsumeWorkspaceWebUserLogs()
        {
            await _workspacesWebService.ConsumeBucketData();      
        }

        public async Task CreateASFiles()
        {
            await _amazonAppStreamService.CreateAppStreamFiles();             
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task CreateMMR()
        {
            await _amazonWorkspaceProvisioningService.CreateMMR();
        }

        /// <summary>
        /// Carries all three attributes: the aws-api queue, the shared "wsm:aws-scheduler" key and
        /// the "cost_estimator" skip key.
        /// </summary>
        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("cost_estimator")]
        public async Task GetAllHours()
        {
            await _amazonWorkspaceMonitoringService.GetAllHoursAsync();
        }

        [LoadGuardShouldSkip("update-ip-cache")]
        public async Task PopulateLocationData()
        {
            await _workspacesService.PopulateLocationData();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task ProcessTemporaryWorkspaces()
        {
            await _amazonWorkspaceUpdateService.ProcessTemporaryWorkspaces();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task RebootAllWorkSpaces()          
        {
            await _amazonWorkspaceLifecycleService.AutoRebootAll();
        }

        public async Task SendActivityLog()
        {
            await _amazonWorkspaceCommunicationService.SendActivityLog();
        }

        public async Task SendEmailReminders()
        {
            await _amazonWorkspaceCommunicationService.SendEmailReminders();
        }        

        public async Task SyncAdGroups()
        {
            await _userRoleService.SyncUserAdGroups();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task SyncEc2Instances()
        {
            await _amazonEc2Service.SyncEc2Instances();
        }

        public async Task ResetEc2Schedules()
        {
            await _amazonEc2Service.ResetEc2Schedules();
        }

        public async Task SyncGroups()
        {
            await _amazonAppStreamService.SyncAppGroups();            
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        public async Task TerminateAutoProvision()
        {
            await _amazonWorkspaceProvisioningService.TerminateAutoProvision();
        }

        [LoadGuardShouldSkip("alternative-email")]
        public async Task UpdateAlternateEmails()
        {
            await _activeDirectoryService.UpdateAlternateEmails();            
        }

        /// <summary>
        /// Uses the "wsm:appstream-scheduler" key rather than the shared AWS key, unlike
        /// UpdateFleetUsageData and UpdateSessionData, which use "wsm:aws-scheduler".
        /// </summary>
        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:appstream-scheduler", 15 * 60)]
        public async Task UpdateAppStreamSessions()
        {
            await _amazonAppStreamService.UpdateAppStreamSessionData();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("set-as-timeout")]
        public async Task UpdateASTimeout()
        {
            await _amazonWorkspaceUpdateService.UpdateGlobalAutoStopTime();
        }

        [LoadGuardShouldSkip("get-charge-data")]
        public async Task UpdateChargeDataAsync()
        {
            await _amazonWorkspaceUpdateService.UpdateChargeDataAsync();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:cloudwatch-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("update-cloudwatch-metrics")]
        public async Task UpdateCloudWatchMetrics()
        {
            await _amazonCloudWatchService.UpdateCloudWatchMetrics();          
        }

        /// <summary>
        /// Shares the appstream key with UpdateAppStreamSessions and passes accountId to the skip
        /// attribute, so each account's run is checked on its own.
        /// </summary>
        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:appstream-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("appstreamupdate", ArgumentName = "accountId")]
        public async Task UpdateFleets(string accountId)
        {
            await _amazonAppStreamService.UpdateFleetsForAccount(accountId);
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("appstreamupdateusage", ArgumentName = "accountId")]
        public async Task UpdateFleetUsageData(string accountId)
        {
            await _amazonAppStreamService.RecordFleetUsage(accountId);
        }

        /// <summary>
        /// Runs three steps in a fixed order: report usage counts to the licensing service, prune
        /// Stats rows older than the retention window, then update the quota. A failure in the
        /// report step stops the later steps.
        /// </summary>
        public async Task UpdateLicenseUsage()
        {
            using WsmContext db = _contextFactory.CreateDbContext();

            // Only the first PortalConfiguration row is read; its Id, Version and RetentionDays
            // drive the request and the cleanup below.
            PortalConfiguration? configuration = await db.PortalConfiguration.FirstOrDefaultAsync();

            //Update licensing usage
            int workspacePersonalLicensesInUse = await db.DirectoryWorkspaces.CountAsync();

            //Pool BYOL usage
            int workspacePoolSessionsInUse = await _workspacesPooledService.GetUniquePoolSessionCount(DateTime.Today.AddDays(-1));

            //App BYOL usage - Gets the # of unique users over the past 24 hours
            int appStreamSessionsInUse = await db.AppStreamSessions
                            .Where(x => x.StartTime >= DateTime.Now.AddDays(-1))
                            .Select(x => x.UserId)
                            .Distinct()
                            .CountAsync();

            // The counts gathered above use different windows. The pool count starts at midnight
            // yesterday, so at 15:00 it covers 39 hours. The AppStream count is a rolling 24 hours
            // of distinct UserIds. The personal count is every DirectoryWorkspaces row, with no
            // window.
            string url = AppInfo.LicensingUrl + "/api/license/";
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(url);
                client.DefaultRequestHeaders.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Example: 120 workspace rows, 8 pool sessions and 15 distinct AppStream users
                // give SetUsage2?id=…&usercount=120&poolCount=8&appCount=15&version=…. The
                // response is awaited but not inspected, so a non-success status does not stop the
                // cleanup below.
                await client.GetAsync($"SetUsage2?id={configuration.Id}&usercount={workspacePersonalLicensesInUse}&poolCount={workspacePoolSessionsInUse}&appCount={appStreamSessionsInUse}&version={configuration.Version}");
            }

            // A null RetentionDays skips pruning entirely, but the quota update below still runs.
            if (configuration.RetentionDays != null)
            {
                //Cleanup old data
                DateTime deleteDate = DateTime.Now.AddDays(-(int)configuration.RetentionDays);
                // Example: with RetentionDays 30, run on the 31st, every Stats row whose
                // Updatetime is on or before the 1st at the same clock time is loaded, then
                // removed in one SaveChanges.
                var oldStats = await db.Stats.Where(x => x.Updatetime <= deleteDate).ToListAsync();
                db.Stats.RemoveRange(oldStats);
                await db.SaveChangesAsync();
            }

            //Update the quota on the executing server
            await _amazonWorkspaceUpdateService.UpdateQuota();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("update-orphans")]
        public async Task UpdateOrphans()
        {
            // Runs orphan processing as "System" before refreshing directory subnets; both run
            // under the one shared lock key.
            await _amazonWorkspaceUpdateService.UpdateOrphans("System");

            await _amazonEc2Service.UpdateDirectorySubnets();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("update-pool-sessions")]
        public async Task UpdatePoolSessionData()
        {
            await _workspacesPooledService.UpdatePoolSessionData();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("update-pricing")]
        public async Task UpdatePricing()
        {
            // WorkSpaces pricing is updated before AppStream pricing; an exception in the first
            // call skips the second.
            await _amazonWorkspaceUpdateService.UpdateWorkSpacePricing();

            await _amazonWorkspaceUpdateService.UpdateAppStreamPricing();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("appstreamupdatesession", ArgumentName = "accountId")]
        public async Task UpdateSessionData(string accountId)
        {
            await _amazonAppStreamService.ReadSessionFile(accountId);
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("update-tags")]
        public async Task UpdateTags()
        {
            await _amazonWorkspaceTaggingService.UpdateAllWorkSpaceTags();
        }

        [Hangfire.Queue("aws-api")]
        [AwsSchedulerLock("wsm:aws-scheduler", 15 * 60)]
        [LoadGuardShouldSkip("update", ArgumentName = "accountId")]
        public async Task UpdateWorkSpaces(string accountId)
        { 
            // Start and end use local time; only their difference matters.
            var sdt = DateTime.Now;

            // The schedule update runs before the subnet refresh, and both are inside the measured
            // time.
            await _amazonWorkspaceUpdateService.UpdateWorkSpacesSchedule(accountId);

            await _amazonEc2Service.UpdateDirectorySubnets();

            var edt = DateTime.Now;
            // Convert.ToInt32 rounds to the nearest whole minute, with halves going to the even
            // number. 12.6 minutes becomes 13, 0.4 becomes 0 and 2.5 becomes 2.
            int executionTime = Convert.ToInt32(edt.Subtract(sdt).TotalMinutes);

            // The same message is written both to the file and to the audit log below.
            _amazonCoreService.WriteToFile($"Update WorkSpace for account {accountId} Finished in {executionTime.ToString()} mins");

            _loggingService.CreateLog("Update WorkSpaces", $"Update WorkSpace for account {accountId} Finished in {executionTime} mins", null, String.Empty, "System", LoggingSeverity.Audit, "SchedulerService", "UpdateWorkSpaces");

            // Called last, so the measured minutes reach the configuration only after both log
            // entries are written; UpdateFrequency catches its own errors.
            await UpdateFrequency(executionTime);
        }

        /// <summary>
        /// Builds a CustomerDiagnosticDto from the last hour of activity and posts it to the
        /// licensing endpoint. Every exception, including the ones thrown deliberately inside, is
        /// caught and logged, so the job itself completes normally.
        /// </summary>
        public async Task SendDiagnostics()
        {
            try
            {
                var data = new CustomerDiagnosticDto();
                // Two cut-offs one hour back: local time for PortalTasks and WsmLogs, and UTC for
                // AnomalyAlerts, whose DetectedUtc column is compared against UtcStartTime.
                var StartTime = DateTime.Now.AddHours(-1);
                var UtcStartTime = DateTime.UtcNow.AddHours(-1);

                using WsmContext db = _contextFactory.CreateDbContext();

                var config = await db.PortalConfiguration.FirstOrDefaultAsync();
                if (config == null)
                {
                    // Thrown into this method's own catch, so a missing configuration ends as an
                    // error log entry rather than a failed job.
                    throw new Exception("License ID is not configured. Cannot send diagnostics.");
                }

                // JobStorage.Current is Hangfire's global storage, so this requires Hangfire to be
                // configured in the running process.
                var monitoringApi = JobStorage.Current.GetMonitoringApi();
                data.LicenseId = config.Id.ToString();
                data.AnomalyAlerts = await db.AnomalyAlerts
                    .Where(x => x.DetectedUtc >= UtcStartTime)
                    .CountAsync();
                data.PortalTasks = await db.PortalTasks
                    .Where(x => x.UpdateTime >= StartTime)
                    .CountAsync();
                data.AuditEvents = await db.WsmLogs
                    .Where(x => x.Severity == LoggingSeverity.Audit && x.LogDateTime >= StartTime)
                    .CountAsync();
                data.InfoEvents = await db.WsmLogs
                    .Where(x => x.Severity == LoggingSeverity.Info && x.LogDateTime >= StartTime)
                    .CountAsync();
                data.WarningEvents = await db.WsmLogs
                    .Where(x => x.Severity == LoggingSeverity.Warning && x.LogDateTime >= StartTime)
                    .CountAsync();
                data.ErrorEvents = await db.WsmLogs
                    .Where(x => x.Severity == LoggingSeverity.Error && x.LogDateTime >= StartTime)
                    .CountAsync();
                // Sums RepeatCount over last-hour logs; rows with a null count are filtered out
                // first, and an hour with no such rows gives 0.
                data.RepeatCount = await db.WsmLogs
                    .Where(x => x.LogDateTime >= StartTime && x.RepeatCount != null)
                    .SumAsync(x => (int)x.RepeatCount!);
                data.EnqueuedCount = (int)HangfireHelper.GetTotalEnqueuedJobs(monitoringApi);
                // Passes 60 to the helper alongside the monitoring API.
                data.FailedCount = HangfireHelper.GetFailedJobsInLast30Minutes(monitoringApi, 60);
                // Starts at zero and is incremented once per directory that fails the check below.
                data.ConfigurationStatusFailures = 0;
                await _statusService.GetAccountRegions();

                //Check Configuration Statuses
                List<DirectoryRegionItem> directories = await _statusService.GetDirectoryRegions();
                // Only an explicit false counts as a failure; a null ValidAd is not counted.
                // Example: five directories with two false and one null give
                // ConfigurationStatusFailures = 2.
                foreach (DirectoryRegionItem item in directories)
                {
                    bool? validAd = (await _statusService.DirectoryRegionCheck(item.Account, item.Region, item.DirectoryId!, item.DirectoryName)).ValidAd;
                    if (validAd == false)
                    {
                        data.ConfigurationStatusFailures++;
                    }
                }

                string url = AppInfo.LicensingUrl + "/api/diagnostic/CustomerDiagnostic";
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The DTO is serialized as JSON in the POST body. A non-success status reads
                    // the response body into the exception message, which the catch below logs.
                    HttpResponseMessage response = await client.PostAsJsonAsync(url, data);
                    if (!response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Failed to send diagnostics. Status: {response.StatusCode}. Response: {content}");
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error sending diagnostic", "SchedulerService", "SendDiagnostics", LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// Keeps ServiceUpdateFrequency at or above the longest observed update run of up to 60
        /// minutes. It only ever raises the stored value and never lowers it.
        /// </summary>
        private async Task UpdateFrequency(int duration)
        {
            // Runs longer than 60 minutes are ignored and leave the stored frequency unchanged.
            if (duration <= 60)
            {
                using WsmContext db = _contextFactory.CreateDbContext();

                try
                {
                    var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
                    // When no value is stored yet, the first duration is saved as is. The
                    // comparison that follows is then false, so a first run of 12 stores 12, not
                    // 13.
                    if (configuration.ServiceUpdateFrequency == null)
                    {
                        configuration.ServiceUpdateFrequency = duration;
                        db.SaveChanges();
                    }
                    // Example: with 10 stored, a run of 12 stores 13, while a run of 10 or less
                    // changes nothing.
                    if (duration > configuration.ServiceUpdateFrequency)
                    {
                        configuration.ServiceUpdateFrequency = duration + 1;
                        db.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // Errors, including a missing configuration row, are logged with the exception
                    // and not rethrown, so UpdateWorkSpaces still finishes.
                    _loggingService.CreateErrorLog(ex.Message, "SchedulerService", "UpdateFrequency", LoggingSeverity.Error, ex);
                }
            }
        }
    }
}
