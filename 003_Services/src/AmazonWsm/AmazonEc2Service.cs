/*
 * Mirrors EC2 instances and directory subnet figures from AWS into the WsmContext database, and
 * drives power actions and per-instance start/stop schedules for those instances. Sync methods
 * query EC2 for each account and region recorded locally, then add, update or delete the matching
 * local rows. Start, stop and reboot first call EC2 and then write a transitional state string
 * onto the local row. Scheduled or postponed stops are handed to Hangfire as delayed
 * IEc2PowerService.FinalStopAsync jobs, and schedule edits are saved before being passed to
 * Ec2ScheduleRegistrar. Listing methods read Hangfire's recurring-job next-run times to show each
 * instance's next start and stop in its schedule's time zone.
 */
using Amazon.Runtime;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Newtonsoft.Json;
using Services.AmazonWsm.Facades;
using Services.Helpers;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimeZoneConverter;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Holds only the injected collaborators and no mutable state, so one instance can serve
    /// overlapping calls as long as the injected services allow it.
    /// </summary>
    public class AmazonEc2Service : IAmazonEc2Service
    {
        /// <summary>
        /// Each public method opens and disposes its own context from this factory, so no tracked
        /// entities carry over between calls. Methods that call GetEc2Instance or GetEc2CurrentUser
        /// therefore work against two separate contexts.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
       
        private readonly IAmazonCoreService _amazonCoreService;
        /// <summary>
        /// Builds an EC2 client for a given account id and region. Every AWS call in this class
        /// goes through it with the account and region stored on the local directory or instance
        /// row.
        /// </summary>
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly ILoggingService _loggingService;
        private readonly ICommunicationService _communicationService;
        public AmazonEc2Service(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, IAmazonClientFactory amazonClientFactory, ILoggingService loggingService, ICommunicationService communicationService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _amazonClientFactory = amazonClientFactory;
            _loggingService = loggingService;
            _communicationService = communicationService;
        }
        /// <summary>
        /// Refreshes each stored directory's workspace count and the free IP counts of its two
        /// subnets. Each directory runs in its own try block, so a failure on one is logged and the
        /// loop moves on to the next.
        /// </summary>
        public async Task UpdateDirectorySubnets()
        {
            using var db = _contextFactory.CreateDbContext();
            var directories = await db.Directories.ToListAsync();

            foreach (var directory in directories)
            {
                try
                {
                    
                    // The client is built from the directory's own account and region, because the
                    // subnets can only be looked up in the account and region that own them.
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(directory.AccountId, directory.DirectoryRegion);

                    var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == directory.AccountId);

                    var subnetIds = new List<string>
              {
                  directory.Subnet1,
                  directory.Subnet2
              };

                    // Asks EC2 about both subnet ids in a single request. The response is later
                    // matched back to Subnet1 and Subnet2 by SubnetId, because the order of the
                    // reply is not relied on.
                    var request = new Amazon.EC2.Model.DescribeSubnetsRequest
                    {
                        SubnetIds = subnetIds
                    };

                    var response = await ec2Client.DescribeSubnetsAsync(request);

                    // With no subnet list in the reply, the directory is skipped before its
                    // workspace count is touched, so its stored figures stay as they were.
                    if (response.Subnets == null)
                        continue;

                    var subnets = response.Subnets.ToList();

                    // Counts the DirectoryWorkspaces rows with this DirectoryId. The count is
                    // stored on the directory below as WorkSpaces.
                    var workspaces = await db.DirectoryWorkspaces
                    .Where(x => x.DirectoryId == directory.DirectoryId)
                    .CountAsync();

                    // The directory is read again by both id and region, so the row changed here
                    // matches the region that was used to build the EC2 client.
                    var dir = await db.Directories
                    .FirstOrDefaultAsync(x => x.DirectoryId == directory.DirectoryId && x.DirectoryRegion == directory.DirectoryRegion); 
                    dir.WorkSpaces = workspaces;

                    if (!string.IsNullOrEmpty(dir.ConnectionAlias))
                    {
                        // ExecuteUpdateAsync runs as a single UPDATE statement in the database,
                        // outside the change tracker, and takes effect at once. Only rows whose
                        // RegCodeAlias is still null are filled, so aliases that are already set
                        // are kept.
                        await db.DirectoryWorkspaces
                        .Where(x => x.DirectoryId == directory.DirectoryId && x.RegCodeAlias == null)
                        .ExecuteUpdateAsync(u => u
                            .SetProperty(ws => ws.RegCodeAlias, directory.ConnectionAlias));
                    }
                    // Saving here commits the workspace count before the subnet lookups. If either
                    // lookup below throws, the new count is still stored.
                    await db.SaveChangesAsync();

                    // The free-IP figure for each subnet comes from the subnet in the reply whose
                    // id matches the directory's stored subnet id.
                    dir.Subnet1FreeIp = subnets.FirstOrDefault(x => x.SubnetId == dir.Subnet1).AvailableIpAddressCount;

                    dir.Subnet2FreeIp = subnets.FirstOrDefault(x => x.SubnetId == dir.Subnet2).AvailableIpAddressCount;

                    // The same message goes both to the core service's file writer and to the
                    // logging service at Info level.
                    _amazonCoreService.WriteToFile("EC2 68 Checking IP availability for  " + dir.DirectoryId + " " + DateTime.Now);
                    _loggingService.CreateErrorLog("EC2 68 Checking IP availability for " + dir.DirectoryId, "AmazonEc2Service", "UpdateDirectorySubnets", LoggingSeverity.Info);

                    await db.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                   // An EC2 permission error is detected only by this text in the exception
                   // message, and it gets its own log entry. Any other exception is logged with
                   // its own message, and the loop carries on with the next directory in both
                   // cases.
                   if (ex.Message.Contains("You are not authorized to perform this operation"))
                    {
                        _amazonCoreService.WriteToFile("EC2 96 Account does not have permission to access EC2 services");
                        _loggingService.CreateErrorLog("Account does not have permission to access EC2 services", "AmazonEc2Service", "UpdateDirectorySubnets", LoggingSeverity.Error, ex);
                        continue;
                    }
                    _loggingService.CreateErrorLog(ex.Message, "AmazonEc2Service", "UpdateDirectorySubnets", LoggingSeverity.Error, ex);
                }
            }
        }
        /// <summary>
        /// Returns a map from directory id to the sum of free IPs across its subnets. Ids with no
        /// matching directory row, a null subnet list or a failed lookup are simply left out of the
        /// map, so callers must not assume every requested id is present.
        /// </summary>
        public async Task<Dictionary<string, int>> GetAvailableIpsForDirectories(List<string> directoryIds)
        {
            var directoryIpCount = new Dictionary<string, int>();
            using var db = _contextFactory.CreateDbContext();
            // The Any over the supplied id list is translated by EF into a SQL IN filter. An empty
            // list matches no rows and returns an empty map.
            var directories = await db.Directories
                .Where(d => directoryIds.Any(x => x == d.DirectoryId))
                .ToListAsync();

            foreach (var dbDirectory in directories)
            {
                try
                {
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(dbDirectory.AccountId, dbDirectory.DirectoryRegion);
                    var subnetIds = new List<string>
                    {
                        dbDirectory.Subnet1,
                        dbDirectory.Subnet2
                    };

                    var request = new Amazon.EC2.Model.DescribeSubnetsRequest
                    {
                        SubnetIds = subnetIds
                    };

                    var response = await ec2Client.DescribeSubnetsAsync(request);

                    if (response.Subnets == null)
                        continue;

                    // Adds the free counts of all returned subnets together, for example 120 and
                    // 45 give 165. A second directory row with the same DirectoryId makes Add
                    // throw, which the catch below logs, and the first count stays in the map.
                    directoryIpCount.Add(dbDirectory.DirectoryId, response.Subnets.Sum(x => x.AvailableIpAddressCount) ?? 0);
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog($"Error counting subnets for directory {dbDirectory.DirectoryId}: {ex.Message}",
                        "AmazonEc2Service", "GetAvailableIpsForDirectories", LoggingSeverity.Error, ex);
                    // Continue processing other directories even if one fails
                }
            }

            return directoryIpCount;
        }

        /// <summary>
        /// Reconciles the local Ec2Instances table with EC2 for every stored account and every
        /// stored region, one pair at a time. New instances are inserted, known ones are updated,
        /// and local rows missing from the reply are deleted along with their schedules. Exceptions
        /// from client creation or DescribeInstances are not caught here and propagate to the
        /// caller, ending the remaining pairs.
        /// </summary>
        public async Task SyncEc2Instances()
        {
            using var db = _contextFactory.CreateDbContext();
            var accounts = await db.AWSAccounts.Select(x => x.AccountId).ToListAsync();
            var regions = await db.Regions.Select(x => x.SystemName).ToListAsync();
           
            foreach (var account in accounts)
            {
                foreach (var region in regions)
                {

                    // Tags are loaded with the instances so that the rows deleted or updated below
                    // arrive with their related tag rows.
                    var existingInstances = await db.Ec2Instances.Include(x => x.Ec2Tags)
                        .Where(x => x.Account == account && x.Region == region)
                        .ToListAsync();
                  
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(account, region);

                    var request = new Amazon.EC2.Model.DescribeInstancesRequest
                    {
                        Filters = new List<Amazon.EC2.Model.Filter> {
                        new Amazon.EC2.Model.Filter{
                        // Only instances tagged WSM-Managed=true are returned. An instance whose
                        // tag is removed or changed therefore drops out of the reply and is
                        // treated below as gone.
                        Name="tag:WSM-Managed",
                        Values = new List<string> {"true"}
                         }
                        }
                    };

                    // The reply is read once and used twice: first for the set of ids seen in AWS,
                    // then to add or update local rows.
                    var response = await ec2Client.DescribeInstancesAsync(request);
                   
                    // A null Reservations or Instances collection is treated as empty, so an
                    // account or region with no managed instances yields an empty id list and
                    // every local row for that pair is removed.
                    var awsInstanceIds = response.Reservations?
                    .SelectMany(r => r.Instances ?? new List<Amazon.EC2.Model.Instance>())
                    .Select(i => i.InstanceId)
                    .ToList() ?? new List<string>();


                    foreach (var reservation in response.Reservations ?? Enumerable.Empty<Amazon.EC2.Model.Reservation>())
                    {
                        foreach (var instance in reservation.Instances ?? Enumerable.Empty<Amazon.EC2.Model.Instance>())
                        {
                            // Instances are matched to local rows by InstanceId within this
                            // account and region only.
                            var local = existingInstances.FirstOrDefault(x => x.InstanceId == instance.InstanceId);

                            if (local == null)
                            {
                                // A new row is built by Ec2Mapper from the AWS instance together
                                // with the account and region of this pass. Its tags are copied as
                                // Key/Value pairs.
                                var vm = Ec2Mapper.FromAwsInstance(instance, account, region);
                                vm.Ec2Tags = instance.Tags.Select(tag => new Models.Ec2InstanceTag
                                {
                                    Key = tag.Key,
                                    Value = tag.Value
                                }).ToList();
                                db.Ec2Instances.Add(vm);
                            }
                            else
                            {
                                try
                                {
                                    // A mapping failure on one existing instance is logged and
                                    // skipped, so the other instances in the same reply are still
                                    // synced.
                                    Ec2Mapper.UpdateFromAwsInstance(local, instance);

                                }
                                catch (Exception ex) {
                                    _loggingService.CreateErrorLog($"Error syncing EC2 instance {local.InstanceId}", "AmazonEC2Service", "SyncEc2Instances", Models.Enums.LoggingSeverity.Error, ex, Models.Enums.LogSource.Script);
                                }
                            }
                        }
                    }
                   
                    // Remove instances that exist locally but not in AWS
                    var instancesToRemove = existingInstances
                        .Where(local => !awsInstanceIds.Contains(local.InstanceId))
                        .ToList();

                    // Loads the schedule rows for the instances about to be deleted. The id list
                    // is translated to an IN filter, which is empty when nothing is being removed.
                    var schedules = await db.Ec2Schedules
                        .Where(x => instancesToRemove.Select(i => i.InstanceId).Contains(x.InstanceId))
                        .ToListAsync();

                    foreach (var s in schedules)
                    {
                        // Ec2ScheduleRegistrar is asked to clear everything registered for the
                        // instance id before the schedule row is deleted.
                        Ec2ScheduleRegistrar.RemoveAll(s.InstanceId);
                    }
                    // Schedules and instances are deleted in the same save, and only when at least
                    // one instance disappeared from AWS.
                    if (instancesToRemove.Any())
                    {
                        db.Ec2Schedules.RemoveRange(schedules);
                        db.Ec2Instances.RemoveRange(instancesToRemove);
                    }
                    // Inserts, updates and deletes for this account and region are committed
                    // together before the next pair begins.
                    await db.SaveChangesAsync();
                    // Runs after every account and region pair, not once at the end, so schedule
                    // links are refreshed for all instances on each pass.
                    await SyncSchedulesToInstances();
                }
            }
        }

        /// <summary>
        /// An instance id with no local row makes this a silent no-op. Any AWS or database failure
        /// is logged and not rethrown to the caller.
        /// </summary>
        public async Task StartEc2Instance(string instanceId, string username)
        {
            var instance = await GetEc2Instance(instanceId);
            if (instance != null)
            {
                try
                {
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(instance.Account, instance.Region);
                    var request = new Amazon.EC2.Model.StartInstancesRequest
                    {
                        InstanceIds = new List<string> { instanceId }
                    };
                    // The local state is changed only after EC2 has accepted the start request. If
                    // the call throws, the row keeps its previous state.
                    await ec2Client.StartInstancesAsync(request);
                    _loggingService.CreateLog("Start EC2 Instance", "Start EC2 Instance " + instanceId, instanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "StartEc2Instance");
                    using var db = _contextFactory.CreateDbContext();
                    var vm = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == instanceId);
                    // "Starting" differs in case from the "stopped" and "running" values tested
                    // when DTOs are built, so neither CanStart nor CanStop is true for a row in
                    // this state.
                    vm.State = "Starting";
                    await db.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog(e.Message, "Ec2Service", "StartEc2Instance", LoggingSeverity.Error, e);
                }

            }
        }

        /// <summary>
        /// Stops an instance in one of two modes. With userAction set, the instance is stopped at
        /// once with retries. Otherwise a stop that is not running is skipped, and a running
        /// instance may get a warning email, a delayed Hangfire stop, a simulated stop, a CPU-based
        /// postponement or an immediate stop. Any exception, including those rethrown from the
        /// retry loops, ends in the outer catch and is logged, not passed to the caller.
        /// </summary>
        public async Task StopEc2Instance(string instanceId, string username, bool scheduled, bool userAction)
        {
            var instance = await GetEc2Instance(instanceId);
            if (instance != null)
            {
                try
                {
                    using var db = _contextFactory.CreateDbContext();
                    // The first PortalConfiguration row supplies the From address for any warning
                    // email sent below.
                    var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
                    var ec2 = await db.Ec2Instances.Include(x => x.Ec2Tags).FirstOrDefaultAsync(x => x.InstanceId == instanceId);
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(instance.Account, instance.Region);

                    // The CPU check uses the Stats rows for this computer name from the last 15
                    // minutes of local time.
                    var endWindow = DateTime.Now;
                    var startWindow = endWindow.AddMinutes(-15);
                    var stats = await db.Stats
                        .Where(x => x.ComputeTypeName == ec2.ComputerName &&
                        x.Updatetime >= startWindow &&
                        x.Updatetime <= endWindow)
                        .ToListAsync();
                    // With no samples the average is 0, so the CPU postponement below does not
                    // fire for a threshold of 0 or more.
                    double averageCpu = stats.Any() ? stats.Average(x => x.ProcessorInUse) : 0;
                    var instanceType = await db.Ec2InstanceTypes
                       .FirstOrDefaultAsync(x => x.Id == ec2.Ec2InstanceTypeId);

                    // A user-initiated stop ignores the current state, the simulation flag and CPU
                    // load, and goes straight to the EC2 stop.
                    if (userAction)
                    {
                        // There are up to 5 attempts with a fixed one-second wait between them, so
                        // at most 4 seconds are spent waiting. A retryable error on attempt 5 no
                        // longer passes the when filter and falls to the rethrowing catch instead.
                        var baseDelay = TimeSpan.FromSeconds(1);
                        int maxAttempts = 5;
                        // INITIAL ATTEMPT + RETRIES
                        for (int attempt = 1; attempt <= maxAttempts; attempt++)
                        {
                            try
                            {
                                var request = new Amazon.EC2.Model.StopInstancesRequest
                                {
                                    InstanceIds = new List<string> { instanceId }
                                };


                                // The state is written only after StopInstancesAsync succeeds. A
                                // failure in the save that follows lands in the general catch,
                                // which rethrows and does not retry.
                                await ec2Client.StopInstancesAsync(request);

                                _loggingService.CreateLog(
                                    "Stop EC2 Instance",
                                    $"Stop EC2 Instance {instanceId}",
                                    instanceId, "", username,
                                    LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");


                                var vm = await db.Ec2Instances
                                    .FirstOrDefaultAsync(x => x.InstanceId == instanceId);

                                // This lookup goes through the same context as the ec2 row read
                                // above, so it returns that same tracked entity and this save also
                                // commits the new state.
                                vm.State = "Stopping";
                                await db.SaveChangesAsync();

                                // Returning here ends the retry loop and the method as soon as the
                                // first attempt succeeds.
                                return;
                            }
                            catch (Amazon.Runtime.AmazonServiceException awsEx)
                               when (IsRetryableAwsError(awsEx) && attempt < maxAttempts)
                            {
                                // Reached only for errors that IsRetryableAwsError accepts, and
                                // only before the last attempt. The retry is logged at Audit level
                                // before the wait.
                                _loggingService.CreateLog(
                                    "Stop EC2 Instance",
                                    $"Retryable AWS error stopping EC2 instance {instanceId}. Attempt {attempt}/{maxAttempts}. Retrying in 1 second.",
                                    instanceId, "", username,
                                    LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                await Task.Delay(baseDelay);
                            }
                            catch (Amazon.Runtime.AmazonServiceException awsEx)
                            {
                                // Non-retryable AWS error → fail immediately
                                _loggingService.CreateLog(
                                    "Stop EC2 Instance",
                                    $"AWS error stopping EC2 instance {instanceId}. ErrorCode: {awsEx.ErrorCode}",
                                    instanceId, "", username,
                                    LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                // Rethrowing skips any remaining attempts. The exception is then
                                // caught and logged by the outer catch of the method.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other failure while stopping or saving
                                _loggingService.CreateLog(
                                    ex.Message,
                                    $"Unexpected error stopping EC2 instance {instanceId}",
                                    instanceId, "", username,
                                    LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                throw;
                            }
                        }
                    }
                    else
                    {
                        // State is compared with the lowercase EC2 value "running", so rows
                        // holding this service's own "Stopping", "Starting" or "Rebooting" values
                        // are also skipped.
                        if (ec2.State != "running")
                        {
                            _loggingService.CreateLog("Skip Stopped EC2 Instance", "Skip Stopped EC2 Instance " + instanceId, instanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");
                        }
                        else
                        {
                            // The scheduled path applies only when an instance type row was found.
                            // A scheduled stop with no type falls to the else branch, which stops
                            // the instance immediately.
                            if (scheduled && instanceType != null)
                            {
                                var shutdownTime = DateTime.Now;
                                // With real shutdown and a positive warning, for example 10
                                // minutes, the user named by the Username tag is emailed the
                                // shutdown time now plus 10 minutes. A Hangfire job then runs
                                // FinalStopAsync 10 minutes later.
                                if (instanceType != null && !instanceType.SimulateShutdown && instanceType.ShutdownWarningMinutes > 0)
                                {// schedule stop in X minutes and send warning email
                                 shutdownTime = DateTime.Now.AddMinutes(instanceType.ShutdownWarningMinutes);
                                    var userName = ec2.Ec2Tags.FirstOrDefault(x => x.Key.Equals("Username", StringComparison.OrdinalIgnoreCase))?.Value;
                                    await _communicationService.SendSimpleCommunication($"Your EC2 WorkSpace will be Shutdown @ {shutdownTime}",
                                        "Advanced Warning of EC2 WorkSpace Shutdown", configuration.FromEmail, userName);
                                    // The stop is not made here. Hangfire calls
                                    // IEc2PowerService.FinalStopAsync after the delay, so this
                                    // request returns before the instance is stopped.
                                    BackgroundJob.Schedule<IEc2PowerService>( x => x.FinalStopAsync(instanceId), TimeSpan.FromMinutes(instanceType.ShutdownWarningMinutes));
                                }
                                else if (instanceType != null && instanceType.SimulateShutdown)
                                {
                                    // In simulation the user gets the shutdown time in a test
                                    // email, but no Hangfire job is scheduled, so the instance
                                    // keeps running.
                                    shutdownTime = DateTime.Now.AddMinutes(instanceType.ShutdownWarningMinutes);
                                    var userName = ec2.Ec2Tags.FirstOrDefault(x => x.Key.Equals("Username", StringComparison.OrdinalIgnoreCase))?.Value;
                                    await _communicationService.SendSimpleCommunication($"Simulate Shutdown test. Your EC2 WorkSpace would have be Shutdown @ {shutdownTime}",
                                       "Advanced Warning of Simulated EC2 WorkSpace Shutdown", configuration.FromEmail, userName);
                                }
                                else if (instanceType != null && instanceType.ShutdownWarningMinutes == 0)
                                {// just stop in 1 minute with no email
                                    // Reached only when simulation is off and the warning time is
                                    // 0. The stop is still deferred by one minute through
                                    // Hangfire, and no email is sent.
                                    BackgroundJob.Schedule<IEc2PowerService>(x => x.FinalStopAsync(instanceId), TimeSpan.FromMinutes(1));
                                }

                            }
                            else
                            {
                                // On the unscheduled path, simulation only writes an audit entry
                                // and leaves the instance running.
                                if (instanceType != null && instanceType.SimulateShutdown)
                                {
                                    _loggingService.CreateLog("Simulate Stop EC2 Instance", "Simulate Stop EC2 Instance " + instanceId, instanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");
                                }
                                else if (instanceType != null && averageCpu > instanceType.CpuSafeShutdownPercent)
                                {
                                    // When the recent average CPU is above the type's safe
                                    // percentage, for example 85 against 80, the stop is put off
                                    // by 30 minutes through a Hangfire FinalStopAsync job and the
                                    // user is emailed the new time. At 40 against 80 the instance
                                    // is stopped immediately below.
                                    BackgroundJob.Schedule<IEc2PowerService>(x => x.FinalStopAsync(instanceId), TimeSpan.FromMinutes(30));
                                    _loggingService.CreateLog("Postpone Stop EC2 Instance", $"Postpone Stop EC2 Instance {instanceId} as avergage CPU is {averageCpu}", instanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");
                                    var shutdownTime = DateTime.Now.AddMinutes(30);
                                    var userName = ec2.Ec2Tags.FirstOrDefault(x => x.Key.Equals("Username", StringComparison.OrdinalIgnoreCase))?.Value;
                                    await _communicationService.SendSimpleCommunication($"Your EC2 WorkSpace Has been postponed to {shutdownTime} due to CPU exceeding shutdown threshold",
                                        "Advanced Warning of EC2 WorkSpace Shutdown", configuration.FromEmail, userName);
                                }
                                else
                                {
                                    // Same retry pattern as the user-initiated path: 5 attempts, a
                                    // fixed one-second wait between them, and a rethrow on any
                                    // other error or on the last attempt.
                                    var baseDelay = TimeSpan.FromSeconds(1);
                                    int maxAttempts = 5;
                                    // INITIAL ATTEMPT + RETRIES
                                    for (int attempt = 1; attempt <= maxAttempts; attempt++)
                                    {
                                        try
                                        {
                                            var request = new Amazon.EC2.Model.StopInstancesRequest
                                            {
                                                InstanceIds = new List<string> { instanceId }
                                            };

                                            await ec2Client.StopInstancesAsync(request);

                                            _loggingService.CreateLog(
                                                "Stop EC2 Instance",
                                                $"Stop EC2 Instance {instanceId}",
                                                instanceId, "", username,
                                                LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                            var vm = await db.Ec2Instances
                                                .FirstOrDefaultAsync(x => x.InstanceId == instanceId);

                                            vm.State = "Stopping";
                                            await db.SaveChangesAsync();

                                            return;
                                        }
                                        catch (Amazon.Runtime.AmazonServiceException awsEx)
                                            when (IsRetryableAwsError(awsEx) && attempt < maxAttempts)
                                        {
                                            _loggingService.CreateLog(
                                                "Stop EC2 Instance",
                                                $"Retryable AWS error stopping EC2 instance {instanceId}. Attempt {attempt}/{maxAttempts}. Retrying in 1 second.",
                                                instanceId, "", username,
                                                LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                            await Task.Delay(baseDelay);
                                        }
                                        catch (Amazon.Runtime.AmazonServiceException awsEx)
                                        {
                                            // Non-retryable AWS error → fail immediately
                                            _loggingService.CreateLog(
                                                "Stop EC2 Instance",
                                                $"AWS error stopping EC2 instance {instanceId}. ErrorCode: {awsEx.ErrorCode}",
                                                instanceId, "", username,
                                                LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                            throw;
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any other failure while stopping or saving
                                            _loggingService.CreateLog(
                                               ex.Message,
                                                $"Unexpected error stopping EC2 instance {instanceId}",
                                                instanceId, "", username,
                                                LoggingSeverity.Audit, "AmazonEc2Service", "StopEc2Instance");

                                            throw;
                                        }
                                    }
                                }
                            }
                        }


                    }
                  

                }
                catch (Exception e)
                {
                    // Every failure of the stop, including exceptions rethrown from the retry
                    // loops, is absorbed and logged here.
                    _loggingService.CreateErrorLog(e.Message, "Ec2Service", "StartEc2Instance", LoggingSeverity.Error, e);
                }

            }
        }

        /// <summary>
        /// Follows the same pattern as StartEc2Instance: an unknown id does nothing, EC2 is called
        /// first, and all errors are logged, not thrown.
        /// </summary>
        public async Task RebootEc2Instance(string instanceId, string username)
        {
            var instance = await GetEc2Instance(instanceId);
            if (instance != null)
            {
                try
                {
              
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(instance.Account, instance.Region);
                    var request = new Amazon.EC2.Model.RebootInstancesRequest
                    {
                        InstanceIds = new List<string> { instanceId }
                    };
                    await ec2Client.RebootInstancesAsync(request);
                    _loggingService.CreateLog("Reboot EC2 Instance", "Reboot EC2 Instance " + instanceId, instanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "RebootEc2Instance");
                    using var db = _contextFactory.CreateDbContext();
                    var vm = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == instanceId);
                    // The local row is marked "Rebooting" only after EC2 accepts the request. The
                    // state tests in the DTO builders treat this value as neither running nor
                    // stopped.
                    vm.State = "Rebooting";
                    await db.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    _loggingService.CreateErrorLog(e.Message, "Ec2Service", "StartEc2Instance", LoggingSeverity.Error, e);
                }

            }
        }

        /// <summary>
        /// Runs a full AWS sync across every account and region before reading, so each call makes
        /// EC2 requests and may remove rows that have disappeared from AWS.
        /// </summary>
        public async Task<List<Models.Ec2Instance>> ListEc2Instances()
        {
            await SyncEc2Instances();
            using var db = _contextFactory.CreateDbContext();
           
            var hosts = await db.Ec2Instances.Include(x => x.Ec2Tags).ToListAsync();
            return hosts;
        }

        /// <summary>
        /// Copies each instance's schedule id onto the instance row. Instances with no schedule
        /// keep whatever Ec2ScheduleId they already had, since it is only ever set here and never
        /// cleared.
        /// </summary>
        public async Task SyncSchedulesToInstances()
        {
            using var db = _contextFactory.CreateDbContext();
            var hosts = await db.Ec2Instances.ToListAsync();
            foreach (var vm in hosts)
            {
                // One query per instance, with no tracking because the schedule row is only read.
                // When several schedules share an InstanceId, the first one returned is used.
                var sched = await db.Ec2Schedules.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.InstanceId == vm.InstanceId);

                if (sched != null)
                    vm.Ec2ScheduleId = sched.Id;
            }
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Returns one page of instances that are not terminated, optionally narrowed to a user,
        /// with each instance's schedule and next run times. The page number is 1-based: page 2
        /// with pageSize 20 skips 20 rows and takes the next 20.
        /// </summary>
        public async Task<PagedResult<Ec2Dto>> ListEc2InstancesWithSchedules(int page, int pageSize, string? username = null)
        {

            using var db = _contextFactory.CreateDbContext();
            // The terminated filter uses ToLower, so "Terminated" and "terminated" are both
            // excluded. Tags are included for the username filter and for the returned instances.
            var query = db.Ec2Instances.Include(x => x.Ec2Tags).Where(x => x.State.ToLower() != "terminated");
            // A user matches when a "username" or "assigned_user" tag key holds their name. Both
            // key and value are compared case-insensitively, with surrounding spaces trimmed from
            // the argument.
            if (!string.IsNullOrWhiteSpace(username))
                query = query.Where(x => x.Ec2Tags.Any(t => (t.Key.ToLower() == "username" || t.Key.ToLower() == "assigned_user")
                                                           && t.Value.ToLower() == username.Trim().ToLower()));

            var totalCount = await query.CountAsync();

            // Sorting by ComputerName before Skip/Take keeps the pages in a stable order between
            // requests. TotalCount above is taken before paging, so it covers all matching rows.
            var hosts = await query
                .OrderBy(x => x.ComputerName)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            var instanceIds = hosts.Select(x => x.InstanceId).ToList();

            // Only schedules for the instances on this page are loaded, keyed by InstanceId. Two
            // schedules with the same InstanceId would make ToDictionaryAsync throw.
            var schedules = await db.Ec2Schedules
                .Where(x => instanceIds.Contains(x.InstanceId))
                .ToDictionaryAsync(x => x.InstanceId);

            var dtos = new List<Ec2Dto>();

            foreach (var vm in hosts)
            {
                // "stopped" enables Start and Modify, and "running" enables Stop and Reboot. Any
                // other state, such as "pending" or this service's own "Stopping", leaves all four
                // false.
                var dto = new Ec2Dto
                {
                    Instance = vm,
                    CanStart = vm.State == "stopped",
                    CanStop = vm.State == "running",
                    CanReboot = vm.State == "running",
                    CanModify = vm.State == "stopped",
                };

                if (schedules.TryGetValue(vm.InstanceId, out var sched))
                {
                    dto.Schedule = sched;
                    dto.TimeZoneId = sched.TimeZoneId;
                    dto.HasSchedule = true;
                    dto.ScheduleEnabled = sched.Enabled;

                    // The whole recurring-job list is read from Hangfire once for every scheduled
                    // instance on the page. Next times come from the registered jobs, not from the
                    // schedule's stored times.
                    var nextMap = GetHangfireNextExecutions();
                    var startNextUtc = GetNextExecution(nextMap, vm.InstanceId, isStart: true);
                    var stopNextUtc = GetNextExecution(nextMap, vm.InstanceId, isStart: false);
                    var tz = TzHelper.GetTz(sched.TimeZoneId);

                    dto.ScheduleSummary = BuildScheduleSummary(sched);
                    dto.NextStartLocal = FormatNext(startNextUtc, tz);
                    dto.NextStopLocal = FormatNext(stopNextUtc, tz);
                    // The current user is looked up only for instances that have a schedule. For
                    // the others CurrentUser stays at its default.
                    dto.CurrentUser = await GetEc2CurrentUser(vm.ComputerName);
                }
                dtos.Add(dto);
            }
            return new PagedResult<Ec2Dto>()
            {
                CurrentPage = page,
                PageSize = pageSize,
                TotalCount = totalCount,
                Items = dtos
            };
        }
        /// <summary>
        /// Returns the Username of the newest Stats row for the computer name, but only when it is
        /// longer than 5 characters. For example "admin" (5) gives "", as do a missing row or an
        /// empty name.
        /// </summary>
        public async Task<string?> GetEc2CurrentUser(string computerName)
        {
            using var db = _contextFactory.CreateDbContext();
            var user = await db.Stats.OrderByDescending(x=> x.Updatetime).FirstOrDefaultAsync(x => x.ComputeTypeName == computerName);
            if (user != null && !String.IsNullOrEmpty(user.Username) && user.Username.Length > 5)
            {
                return user.Username;
            }
            return "";
        }
       
        /// <summary>
        /// Returns the stored schedule or, when there is none, a new unsaved schedule with the
        /// instance id and the server's local time zone. The caller has to save it through
        /// UpdateEc2Schedule.
        /// </summary>
        public async Task<Ec2Schedule> GetEc2Schedule(string instanceId)
        {
            // TimeZoneInfo.Local.Id is treated as a Windows zone id and converted to its IANA
            // name, matching the IANA ids used elsewhere, such as "Europe/London".
            var tz = TZConvert.WindowsToIana(TimeZoneInfo.Local.Id);

            using var db = _contextFactory.CreateDbContext();
            var schedule = await db.Ec2Schedules.FirstOrDefaultAsync(x => x.InstanceId == instanceId);
            if (schedule == null)
            {
                schedule = new Ec2Schedule();
                schedule.InstanceId = instanceId;
                schedule.TimeZoneId = tz;
            }
            return schedule;
        }

        /// <summary>
        /// Returns null when the id is unknown. The start, stop and reboot methods treat that as a
        /// reason to do nothing.
        /// </summary>
        public async Task<Models.Ec2Instance> GetEc2Instance(string instanceId)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.Ec2Instances.Include(x => x.Ec2Tags).FirstOrDefaultAsync(x => x.InstanceId == instanceId);
        }
        /// <summary>
        /// Only enabled types are returned, ordered by FriendlyName.
        /// </summary>
        public async Task<List<Ec2InstanceType>> GetEc2InstanceTypes()
        {
            using var db = _contextFactory.CreateDbContext();
            var types = await db.Ec2InstanceTypes.Where(x => x.Enabled == true).OrderBy(x => x.FriendlyName).ToListAsync();
            return types;
        }

        /// <summary>
        /// Creates or updates the stored schedule for an existing instance, then re-registers its
        /// jobs. An instance id with no local row does nothing and reports no error.
        /// </summary>
        public async Task UpdateEc2Schedule(Ec2Schedule schedule, string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var vm = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == schedule.InstanceId);

            // A null id is replaced with Europe/London, and TzHelper itself also falls back to
            // Europe/London for blank or unrecognised ids.
            var tz = TzHelper.GetTz(schedule.TimeZoneId ?? "Europe/London")
                    ?? throw new ArgumentException($"Unknown timezone: '{schedule.TimeZoneId}'.");

            if (vm != null) 
            { 
             
                // At most one schedule per instance is expected. The first match is updated, and a
                // new row is created only when none exists.
                var s = await db.Ec2Schedules.FirstOrDefaultAsync(x => x.InstanceId == vm.InstanceId);
                if (s == null)
                {
                    s = new Ec2Schedule() { InstanceId = vm.InstanceId };
                    db.Ec2Schedules.Add(s);
                    await db.Ec2Schedules.AddAsync(s);
                }

               
                s.Enabled = schedule.Enabled;
                // Stores the id of the resolved zone rather than the one supplied, so an
                // unrecognised id is saved as the fallback zone.
                s.TimeZoneId = tz.Id;
                s.WeekdayStart = schedule.WeekdayStart;
                s.WeekdayStop = schedule.WeekdayStop;
                s.SaturdayStart = schedule.SaturdayStart;
                s.SaturdayStop = schedule.SaturdayStop;
                s.SundayStart = schedule.SundayStart;
                s.SundayStop = schedule.SundayStop;
                s.Notes = schedule.Notes;               
                // Saving before Apply means the registrar is handed the values that are already
                // persisted.
                await db.SaveChangesAsync();
                _loggingService.CreateLog("Update EC2 Schedule", "Update EC2 Schedule", s.InstanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "UpdateEc2Schedule");
                // The jobs are re-registered from the saved entity on every update, including when
                // Enabled has just been set to false.
                Ec2ScheduleRegistrar.Apply(s);

            }

           
        }

        /// <summary>
        /// Changes an instance's type in EC2 and returns a status string instead of throwing. It
        /// returns "Instance Saved" on success, the exception message on an AWS error, or a fixed
        /// message on a concurrency conflict.
        /// </summary>
        public async Task<string> UpdateEc2Instance(Ec2InstanceEditDto dto, string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var vm = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == dto.InstanceId);
            if (vm == null)
            {
                Exception ex = new Exception();
                _loggingService.CreateErrorLog("Instance Not found", "Ec2Service", "UpdateEc2Instance", LoggingSeverity.Error, ex);
                return "Instance Not found";
            }
            // The type name is trimmed before it is sent to EC2, so padded input such as "
            // t3.large " becomes "t3.large". This line is outside the try block, so its exceptions
            // go to the caller.
            dto.SelectedInstanceType = dto.SelectedInstanceType.Trim();

            try
            {
                var ec2Client = await _amazonClientFactory.CreateEc2Client(vm.Account, vm.Region);
                var request = new Amazon.EC2.Model.ModifyInstanceAttributeRequest
                {
                    InstanceId = dto.InstanceId,
                    InstanceType = dto.SelectedInstanceType
                };
                // The local row is not changed here, so its recorded type stays as it was until
                // the next sync updates it from AWS.
                await ec2Client.ModifyInstanceAttributeAsync(request);
                await db.SaveChangesAsync();

                _loggingService.CreateLog("Update EC2 Instance", "Update EC2 Instance", dto.InstanceId, "", username, LoggingSeverity.Audit, "AmazonEc2Service", "UpdateEc2Instance");
                return "Instance Saved";
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Raised by SaveChangesAsync when the row was changed by someone else in the
                // meantime, and reported to the user as a reload hint.
                return "The record was changed by someone else. Please reload and try again.";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }


        /// <summary>
        /// Finds a user's instances by tag. A "username" tag match is tried first, and
        /// "assigned_user" is used only when that finds nothing. A blank name returns an empty list
        /// without querying.
        /// </summary>
        public async Task<List<Models.Ec2Instance>> GetEc2ForUser(string userName, bool entra)
        {
            using var db = _contextFactory.CreateDbContext();
            if (String.IsNullOrWhiteSpace(userName))
                return new List<Models.Ec2Instance>();

            userName = userName.Trim();

            // Tag key and value are compared case-insensitively after trimming the name, and
            // schedules are included for the caller.
            var directoryUser = await db.Ec2Instances.Include(x => x.Ec2Tags).Include(x => x.Ec2Schedule)
              .Where(x => x.Ec2Tags.Any(t => t.Key.ToLower() == "username" && t.Value.ToLower() == userName.ToLower()))
              .ToListAsync();

            // The fallback query runs only when the first one finds no instance. A user with both
            // kinds of tag gets only the "username" matches.
            if (directoryUser == null || !directoryUser.Any())
            {
                directoryUser = await db.Ec2Instances.Include(x => x.Ec2Tags).Include(x => x.Ec2Schedule)
                    .Where(x => x.Ec2Tags.Any(t => t.Key.ToLower() == "assigned_user" && t.Value.ToLower() == userName.ToLower()))
                    .ToListAsync();
            }

          

            return directoryUser;
        }



        /// <summary>
        /// Returns Stats rows for an instance id from a start date onward, oldest first.
        /// </summary>
        public async Task<List<Models.Stat>> InstanceStats(string id, int threshold)
        {
            using var db = _contextFactory.CreateDbContext();
            // The threshold is added to today as days, so callers pass a negative number to look
            // back. For example -7 gives the last seven days, and a positive value gives a future
            // date and usually no rows.
            var fromDate = DateTime.Now.AddDays(threshold);
            var list = await db.Stats.Where(x => x.InstanceId == id && x.Updatetime >= fromDate)
                .OrderBy(x => x.Updatetime)
                .ToListAsync();
            return list;
        }

        /// <summary>
        /// Same as InstanceStats but matches on ComputeTypeName, the computer name that the CPU
        /// check in StopEc2Instance also uses.
        /// </summary>
        public async Task<List<Models.Stat>> InstanceStatsComputerName(string id, int threshold)
        {
            using var db = _contextFactory.CreateDbContext();
            var fromDate = DateTime.Now.AddDays(threshold);
            var list = await db.Stats.Where(x => x.ComputeTypeName == id && x.Updatetime >= fromDate)
                .OrderBy(x => x.Updatetime)
                .ToListAsync();
            return list;
        }
        /// <summary>
        /// Reads every recurring job from the current Hangfire storage into a map from job id to
        /// next run time. Hangfire's JobStorage.Current must already be configured.
        /// </summary>
        private static Dictionary<string, DateTime?> GetHangfireNextExecutions()
        {
            // Job ids are looked up case-insensitively, so "EC2:i-1:start:weekday" and
            // "ec2:i-1:start:weekday" find the same entry.
            var map = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
            // The storage connection is disposed as soon as the map is built, so no connection is
            // held while DTOs are assembled.
            using var conn = JobStorage.Current.GetConnection();
            foreach (var rj in conn.GetRecurringJobs())
            {
                map[rj.Id] = rj.NextExecution; // UTC
            }
            return map;
        }

        /// <summary>
        /// Picks the earliest next run among an instance's three start jobs, or its three stop
        /// jobs, in UTC. It returns null when none of them is registered or has a next time.
        /// </summary>
        private static DateTime? GetNextExecution(IDictionary<string, DateTime?> nextMap, string instanceId, bool isStart)
        {
            // Key: ec2:{id}:start|stop:weekday|sat|sun
            var prefix = $"ec2:{instanceId}";

            // For instance i-1 and isStart, the keys looked up are ec2:i-1:start:weekday,
            // ec2:i-1:start:sat and ec2:i-1:start:sun.
            string[] suffixes = isStart
                ? new[] { "start:weekday", "start:sat", "start:sun" }
                : new[] { "stop:weekday", "stop:sat", "stop:sun" };

            DateTime? best = null;
            foreach (var s in suffixes)
            {
                var key = $"{prefix}:{s}";
                if (nextMap.TryGetValue(key, out var nextUtc) && nextUtc.HasValue)
                {
                    // Hangfire's time is marked as UTC so that ConvertTimeFromUtc in FormatNext
                    // accepts it. If the weekday job runs next Monday 07:00 and the Saturday job
                    // this Saturday 08:00, Saturday is chosen.
                    var utc = DateTime.SpecifyKind(nextUtc.Value, DateTimeKind.Utc);
                    if (best == null || utc < best.Value) best = utc;
                }
            }
            return best;
        }

        /// <summary>
        /// Converts a UTC time into the schedule's zone as a short day and time plus the zone id,
        /// for example "Mon 07:00 (Europe/London)". Null input gives null.
        /// </summary>
        private static string? FormatNext(DateTime? nextUtc, TimeZoneInfo tz)
        {
            if (nextUtc == null) return null;
            var local = TimeZoneInfo.ConvertTimeFromUtc(nextUtc.Value, tz);
            return $"{local:ddd HH:mm} ({tz.Id})";
        }

        /// <summary>
        /// Resolves a time zone id through TZConvert, which accepts both IANA and Windows ids.
        /// </summary>
        public static class TzHelper
        {
            public static TimeZoneInfo GetTz(string id)
            {
                // A blank id and any id TZConvert cannot resolve both end up as Europe/London, so
                // a bad stored id still gives a usable zone.
                if (string.IsNullOrWhiteSpace(id)) id = "Europe/London";
                try { return TZConvert.GetTimeZoneInfo(id); }
                catch { return TZConvert.GetTimeZoneInfo("Europe/London"); }
            }
        }

        /// <summary>
        /// Formats a time of day as hh:mm, for example 07:30 as "07:30", and shows "—" for an unset
        /// time.
        /// </summary>
        private static string T(TimeSpan? t) => t.HasValue ? t.Value.ToString(@"hh\:mm") : "—";

        /// <summary>
        /// Builds a one-line summary with a part for each day group that has a start or a stop. For
        /// example a weekday start of 08:00 with no stop and a Saturday of 09:00→13:00 gives "M–F
        /// 08:00→— | Sat 09:00→13:00".
        /// </summary>
        private static string BuildScheduleSummary(Ec2Schedule s)
        {
            var parts = new List<string>();
            if (s.WeekdayStart.HasValue || s.WeekdayStop.HasValue)
                parts.Add($"M–F {T(s.WeekdayStart)}→{T(s.WeekdayStop)}");

            if (s.SaturdayStart.HasValue || s.SaturdayStop.HasValue)
                parts.Add($"Sat {T(s.SaturdayStart)}→{T(s.SaturdayStop)}");

            if (s.SundayStart.HasValue || s.SundayStop.HasValue)
                parts.Add($"Sun {T(s.SundayStart)}→{T(s.SundayStop)}");

            // A schedule with all six times unset shows this placeholder instead of an empty
            // string.
            if (parts.Count == 0)
                return "(no times set)";

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Syncs from AWS and then builds a DTO for every row in Ec2Instances, with no state, tag
        /// or paging filter. Terminated instances are included, unlike in
        /// ListEc2InstancesWithSchedules.
        /// </summary>
        public async Task<List<Ec2Dto>> GettEc2InstancesWithSchedulesForUser(string username)
        {
            var instancesDto = new List<Ec2Dto>();
            var instances = new List<Models.Ec2Instance>();
            var schedules = new List<Ec2Schedule>();
            // The full account and region sync runs first, so each call hits EC2 and may delete
            // rows that have disappeared from AWS.
            await SyncEc2Instances();
            using var db = _contextFactory.CreateDbContext();
            // All instances and all schedules are loaded at once, and each instance is paired in
            // memory with the first schedule whose InstanceId matches.
            instances = await db.Ec2Instances.ToListAsync();
            schedules = await db.Ec2Schedules.ToListAsync();
            foreach (var vm in instances)
            {
                var sched = schedules.FirstOrDefault(x => x.InstanceId == vm.InstanceId);

                var dto = new Ec2Dto
                {
                    Instance = vm,
                    CanStart = vm.State == "stopped",
                    CanStop = vm.State == "running",
                    CanReboot = vm.State == "running",
                    CanModify = vm.State == "stopped",
                    Schedule = sched
                };

                if (sched != null)
                {
                    dto.TimeZoneId = sched.TimeZoneId;
                    dto.HasSchedule = true;
                    dto.ScheduleEnabled = sched.Enabled;

                    // As in the paged list, Hangfire's recurring jobs are read again for each
                    // scheduled instance.
                    var nextMap = GetHangfireNextExecutions();
                    var startNextUtc = GetNextExecution(nextMap, vm.InstanceId, isStart: true);
                    var stopNextUtc = GetNextExecution(nextMap, vm.InstanceId, isStart: false);
                    var tz = TzHelper.GetTz(sched.TimeZoneId);

                    dto.ScheduleSummary = BuildScheduleSummary(sched);
                    dto.NextStartLocal = FormatNext(startNextUtc, tz);
                    dto.NextStopLocal = FormatNext(stopNextUtc, tz);
                    dto.CurrentUser = await GetEc2CurrentUser(vm.ComputerName);
                }
                instancesDto.Add(dto);
            }

            return instancesDto;
        }

        /// <summary>
        /// Returns the live AWS tags of one instance, using the account and region from its local
        /// row. An unknown id returns an empty list.
        /// </summary>
        public async Task<List<Amazon.EC2.Model.Tag>> GetInstanceTags(string instanceId)
        {
            List<Amazon.EC2.Model.Tag> result = new List<Amazon.EC2.Model.Tag>();
            using var db = _contextFactory.CreateDbContext();
            var instance = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == instanceId);
            if (instance != null)
            {
                var ec2Client = await _amazonClientFactory.CreateEc2Client(instance.Account, instance.Region);
                // The WSM-Managed=true filter is applied together with the id, so an instance
                // without that tag returns no tags even if it exists in EC2.
                var request = new Amazon.EC2.Model.DescribeInstancesRequest
                {
                    InstanceIds = new List<string> { instanceId },
                    Filters = new List<Amazon.EC2.Model.Filter>
                    {
                         new Amazon.EC2.Model.Filter
                         {
                        Name = "tag:WSM-Managed",
                        Values = new List<string> { "true" }
                         }
                    }
                };

                var response = await ec2Client.DescribeInstancesAsync(request);
                var awsInstanceIds = response.Reservations?
                .SelectMany(r => r.Instances ?? new List<Amazon.EC2.Model.Instance>())
                .Select(i => i.InstanceId)
                .ToList() ?? new List<string>();

                foreach (var reservation in response.Reservations ?? Enumerable.Empty<Amazon.EC2.Model.Reservation>())
                {
                    foreach (var awsinstance in reservation.Instances ?? Enumerable.Empty<Amazon.EC2.Model.Instance>())
                    {
                      
                        // Tags from every instance in every reservation of the reply are appended.
                        // With a single id there is at most one instance.
                        result.AddRange(awsinstance.Tags);
                    }
                }
            }

            return result;


        }

        /// <summary>
        /// Adds a tag to the instance in EC2, or overwrites the value of an existing key. It
        /// returns true once the call succeeds, and false when the instance has no local row or any
        /// exception occurs.
        /// </summary>
        public async Task<bool> SaveEc2Tag(string instanceId, Amazon.EC2.Model.Tag tag)
        {
            bool result = false;

            try
            {
                using var db = _contextFactory.CreateDbContext();
                var instance = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == instanceId);
                if (instance != null)
                {
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(instance.Account, instance.Region);
                    var request = new Amazon.EC2.Model.CreateTagsRequest
                    {
                        Resources = new List<string> { instanceId },
                        Tags = new List<Amazon.EC2.Model.Tag>
                    {
                        new Amazon.EC2.Model.Tag
                        {
                            Key = tag.Key,
                            Value = tag.Value
                        }
                    }
                    };
                    // Only AWS is changed. The local Ec2InstanceTag rows pick up the new tag at
                    // the next sync.
                    await ec2Client.CreateTagsAsync(request);
                   return true;
                }


            }
            catch (Exception e)
            {
                // Errors are written to the console only and reported to the caller as false.
                Console.WriteLine("Error creating tag: " + e.Message);
            }
            return result;

        }

        /// <summary>
        /// Removes a tag from the instance in EC2. It returns true on success, and false when the
        /// instance has no local row or any error occurs.
        /// </summary>
        public async Task<bool> DeleteEc2Tag(string instanceId, string key, string? value = null)
        {
            bool result = false;

            try
            {
                using var db = _contextFactory.CreateDbContext();
                var instance = await db.Ec2Instances.FirstOrDefaultAsync(x => x.InstanceId == instanceId);
                if (instance != null)
                {
                    var ec2Client = await _amazonClientFactory.CreateEc2Client(instance.Account, instance.Region);
                    var request = new Amazon.EC2.Model.DeleteTagsRequest
                    {
                        Resources = new List<string> { instanceId },
                        Tags = new List<Amazon.EC2.Model.Tag>
                    {
                        new Amazon.EC2.Model.Tag
                        {
                            Key = key,
                            Value = value
                        }
                    }
                    };
                    await ec2Client.DeleteTagsAsync(request);
                    return true;
                }


            }
            catch (Exception e)
            {
                Console.WriteLine("Error creating tag: " + e.Message);
            }

            return result;

        }
        /// <summary>
        /// Changes only the weekday stop time of an existing schedule and re-registers its jobs. An
        /// instance with no schedule returns without change or log.
        /// </summary>
        public async Task EditEc2StopTime(string instanceId, TimeSpan weekdayStop, string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var schedule = await db.Ec2Schedules.FirstOrDefaultAsync(x=> x.InstanceId == instanceId);
            if (schedule == null)
                return;
            schedule.WeekdayStop = weekdayStop;
            await db.SaveChangesAsync();
            // Applied after the save so the registrar sees the persisted stop time. Saturday and
            // Sunday times are not touched.
            Ec2ScheduleRegistrar.Apply(schedule);
            _loggingService.CreateErrorLog($"{username} Changed {instanceId} Stop time to {weekdayStop}", "AmazonEc2Service", "EditEc2StopTime", LoggingSeverity.Audit);
        }

        /// <summary>
        /// Sets every schedule to disabled and re-registers each one, saving after each so that
        /// schedules already handled stay disabled if a later one fails.
        /// </summary>
        public async Task DisableEc2Schedules(string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var list = await db.Ec2Schedules.ToListAsync();
            foreach (var schedule in list) 
            {
                  schedule.Enabled = false;
                // Apply runs before that schedule's save, so the registration reflects
                // Enabled=false even if the save then throws.
                Ec2ScheduleRegistrar.Apply(schedule);
                await db.SaveChangesAsync();
            }
           
            _loggingService.CreateErrorLog(username +" Disabled all EC2 Schedules", "AmazonEc2Service", "DisableEc2Schedules", LoggingSeverity.Audit);
        }

        /// <summary>
        /// The same loop as DisableEc2Schedules with Enabled set to true. Every stored schedule is
        /// enabled, whatever its times.
        /// </summary>
        public async Task EnableEc2Schedules(string username)
        {
            using var db = _contextFactory.CreateDbContext();
            var list = await db.Ec2Schedules.ToListAsync();
            foreach (var schedule in list)
            {
                schedule.Enabled = true;
                Ec2ScheduleRegistrar.Apply(schedule);
                await db.SaveChangesAsync();
            }

            _loggingService.CreateErrorLog(username+" Enabled all EC2 Schedules", "AmazonEc2Service", "DisableEc2Schedules", LoggingSeverity.Audit);
        }
        /// <summary>
        /// Resets the stop times of all enabled schedules to those of the schedule type named
        /// "Default", then re-registers their jobs. Start times and disabled schedules are left
        /// unchanged.
        /// </summary>
        public async Task ResetEc2Schedules()
        {
            try
            {
                using var db = _contextFactory.CreateDbContext();
                // Only enabled schedules are reset, so a disabled schedule keeps its custom stop
                // times when it is turned back on later.
                var schedules = await db.Ec2Schedules.Where(x => x.Enabled).ToListAsync();
                // The name is matched exactly. Without a "Default" row nothing is changed and a
                // warning is logged.
                var defaultSchedule = await db.Ec2ScheduleTypes.FirstOrDefaultAsync(x => x.ScheduleName == "Default");
                if (defaultSchedule != null)
                {
                    foreach (var schedule in schedules)
                    {
                        // Only the three stop times are copied. For example a schedule running
                        // 08:00→20:00 on weekdays against a Default stop of 18:00 becomes
                        // 08:00→18:00.
                        schedule.WeekdayStop = defaultSchedule.WeekdayStop;
                        schedule.SaturdayStop = defaultSchedule.SaturdayStop;
                        schedule.SundayStop = defaultSchedule.SundayStop;
                    }
                    await db.SaveChangesAsync();

                    // Re-register recurring jobs to reflect new times
                    foreach (var schedule in schedules)
                        Ec2ScheduleRegistrar.Apply(schedule);

                    _loggingService.CreateErrorLog("Ec2 Schedules reset to Default", "Ec2Service", "ResetEc2Schedules", LoggingSeverity.Info);
                }
                else
                {
                    _loggingService.CreateErrorLog("Default Schedule not found. Ec2 Schedules not reset.", "Ec2Service", "ResetEc2Schedules", LoggingSeverity.Warning);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog("Error resetting Ec2 Schedules", "Ec2Service", "ResetEc2Schedules", LoggingSeverity.Error, e);
            }
        }

        /// <summary>
        /// Treats HTTP 500, 503 and 429, along with AWS throttling and service-unavailable error
        /// codes, as temporary failures worth retrying. Any other AWS error, such as an invalid
        /// instance id, is not retried.
        /// </summary>
        private static bool IsRetryableAwsError(Amazon.Runtime.AmazonServiceException ex)
        {
            // Either test is enough: a throttling error code is retried whatever status code it
            // comes with.
            return ex.StatusCode == System.Net.HttpStatusCode.InternalServerError
                || ex.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                || ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                || ex.ErrorCode == "RequestLimitExceeded"
                || ex.ErrorCode == "Throttling"
                || ex.ErrorCode == "ThrottlingException"
                || ex.ErrorCode == "ServiceUnavailable";
        }

    }
}
