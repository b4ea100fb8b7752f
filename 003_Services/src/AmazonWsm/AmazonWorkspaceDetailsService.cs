/*
 * Reads Amazon WorkSpaces data through the AWS SDK and syncs or summarises it against the local EF
 * Core database. Directory, bundle, image and connection-status calls page through results with
 * NextToken or SDK paginators. Most of them log failures and return whatever they collected, often
 * an empty list. Image listing and GetHoursInUse also write to the database: images are reconciled
 * with their stored rows, and daily connected hours are upserted into DorlafenHours. GetHoursInUse
 * uses the caller's context; the other database methods each create and dispose their own from the
 * factory. Dashboard figures combine CloudWatch metrics with database counts, treating a zero
 * metric as "use the database".
 */
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Models;
using Models.Context;
using Models.Dto;
using Amazon.DirectoryService.Model;
using Models.AnomalyDetection;

namespace Services.AmazonWsm;

/// <summary>
///     The primary job of this class is to manage the details of the workspaces and connect information
/// </summary>
public class AmazonWorkspaceDetailsService : IAmazonWorkspaceDetailsService
{
    /// <summary>
    /// Builds per-account, per-region WorkSpaces and CloudWatch clients; methods that take only
    /// account and region strings create their client through it.
    /// </summary>
    private readonly IAmazonClientFactory _amazonClientFactory;
    private readonly IAmazonCloudWatchService _amazonCloudWatchService;
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly IAmazonCostOptimizerService _amazonCostOptimizerService;
    private readonly IAmazonSupportService _amazonSupportService;
    /// <summary>
    /// Factory rather than a single context, so each method gets a short-lived context it disposes
    /// itself.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly ILoggingService _loggingService;

    public AmazonWorkspaceDetailsService(ILoggingService loggingService, IAmazonClientFactory amazonClientFactory,
        IAmazonCoreService amazonCoreService, IDbContextFactory<WsmContext> contextFactory,
        IAmazonCostOptimizerService amazonCostOptimizerService, IAmazonCloudWatchService cloudWatchService,
        IAmazonSupportService amazonSupportService)
    {
        _loggingService = loggingService;
        _amazonClientFactory = amazonClientFactory;
        _amazonCoreService = amazonCoreService;
        _contextFactory = contextFactory;
        _amazonCostOptimizerService = amazonCostOptimizerService;
        _amazonSupportService = amazonSupportService;
        _amazonCloudWatchService = cloudWatchService;
    }

    /// <summary>
    /// </summary>
    /// <param name="client"></param>
    /// <param name="account"></param>
    /// <param name="region"></param>
    public async Task<DescribeWorkspaceDirectoriesResponse> GetAwsDirectories(IAmazonWorkSpaces client, string account,
        string region)
    {
        // Directories starts as an empty list, so callers get a non-null, possibly empty
        // collection even when paging fails.
        var directories = new DescribeWorkspaceDirectoriesResponse
        {
            Directories = []
        };
        try
        {
            _amazonCoreService.WriteToFile($"Get Directories {DateTime.Now}");

            var request = new DescribeWorkspaceDirectoriesRequest();

            // The inner catch keeps any directories already added before a failing page; the outer
            // catch covers failures before paging starts, such as in WriteToFile.
            try
            {
                // The paginator follows NextToken lazily, issuing each further
                // DescribeWorkspaceDirectories call as the await foreach advances.
                var wsDirectories = client.Paginators.DescribeWorkspaceDirectories(request);

                await foreach (var wsDirectory in wsDirectories.Directories)
                    directories.Directories.Add(wsDirectory);
            }
            catch (Exception exception)
            {
                _loggingService.CreateErrorLog($"Error fetching AWS Directories: {exception.Message}",
                    nameof(AmazonWorkspaceDetailsService),
                    nameof(GetAwsDirectories),
                    LoggingSeverity.Critical, exception);
                _amazonCoreService.WriteToFile(
                    $"AWS API Not accepting requests AmazonServices 2496 {exception.Message} {DateTime.Now}");
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error fetching AWS Directories: {ex.Message}",
                nameof(AmazonWorkspaceDetailsService),
                nameof(GetAwsDirectories),
                LoggingSeverity.Critical, ex);
            _amazonCoreService.WriteToFile($"Error Getting Directories {ex.Message}{DateTime.Now}");
        }

        return directories;
    }

    /// <summary>
    /// </summary>
    /// <param name="wsid"></param>
    /// <param name="client"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    public async Task<List<WorkspaceConnectionStatus>> GetConnectionStatus(List<string> wsid, IAmazonWorkSpaces client, int delay = 500)
    {
        List<WorkspaceConnectionStatus> results = [];

        // Null or empty input returns at once, with no API call and no delay.
        if (wsid == null || !wsid.Any())
            return results;

        try
        {
            // One request object is reused for every page; only NextToken changes between calls.
            var request = new DescribeWorkspacesConnectionStatusRequest
            {
                WorkspaceIds = wsid
            };

            // do/while sends the first call without a token and repeats while the returned token
            // is non-blank; a reply with token "x" followed by one with none makes exactly two
            // calls.
            do
            {
                var wsCurrentStatus = await client.DescribeWorkspacesConnectionStatusAsync(request);

                if (wsCurrentStatus.WorkspacesConnectionStatus != null)
                    results.AddRange(wsCurrentStatus.WorkspacesConnectionStatus);

                request.NextToken = wsCurrentStatus.NextToken;
            } while (!string.IsNullOrWhiteSpace(request.NextToken));
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error fetching connection status: {ex.Message}",
                nameof(AmazonWorkspaceDetailsService),
                nameof(GetConnectionStatus),
                LoggingSeverity.Critical, ex);
            // Pages fetched before a failure stay in results and are still returned.
            _amazonCoreService.WriteToFile(
                $"AWS API Not accepting requests AmazonServices 2835 {ex.Message} {DateTime.Now}");
        }

        // The delay runs after success or failure, spacing out successive callers (500 ms by
        // default).
        await Task.Delay(delay);

        return results;
    }

    /// <summary>
    ///     Gets all the images available for the specific account region
    /// </summary>
    /// <returns></returns>
    public async Task<List<WorkspaceBundle>> GetDefaultBundles(string account, string region)
    {
        List<WorkspaceBundle> bundles = [];

        try
        {
            // If client creation throws, the bare outer catch returns the empty list without
            // logging anything.
            var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
            try
            {
                // Owner "Amazon" limits results to the public bundles AWS provides, excluding
                // bundles built in the account.
                var request = new DescribeWorkspaceBundlesRequest
                {
                    Owner = "Amazon"
                };
                var results = client.Paginators.DescribeWorkspaceBundles(request);
                await foreach (var image in results.Bundles)
                    bundles.Add(image);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching default bundles: {ex.Message}",
                    nameof(AmazonWorkspaceDetailsService),
                    nameof(GetDefaultBundles),
                    LoggingSeverity.Critical, ex);
                _amazonCoreService.WriteToFile(
                    $"AWS API Not accepting requests AmazonServices 2740: {ex.Message} {DateTime.Now}");
            }

            return bundles;
        }
        catch
        {
            return bundles;
        }
    }

    /// <summary>
    /// </summary>
    /// <returns></returns>
    public DirectoryIpAvailability GetDirectoryIpAvailability()
    {
        using var db = _contextFactory.CreateDbContext();
        // Loads every directory row into memory; the check below runs client-side.
        var wsDirectories = db.Directories.ToList();

        var directoryIp = new DirectoryIpAvailability
        {
            DirectoryCount = wsDirectories.Count(),
            AvailableIpCount = 0
        };

        // Counts directories whose two subnets together have more free IPs than WorkSpaces: 10 + 5
        // > 12 counts, 6 + 6 = 12 does not. AvailableIpCount is therefore a number of directories,
        // not of addresses.
        foreach (var directory in wsDirectories)
            if (directory.Subnet1FreeIp + directory.Subnet2FreeIp > directory.WorkSpaces)
                directoryIp.AvailableIpCount++;

        return directoryIp;
    }


    /// <summary>
    /// </summary>
    /// <returns></returns>
    public async Task GetHoursInUse(string account, string region, string workspace, DateTime date,
        WsmContext db)
    {
        try
        {
            // The window runs from midnight to 23:59:59 of the given day, ignoring any time part
            // of date.
            var starttime = date.Date + new TimeSpan(0, 0, 0);
            var endtime = date.Date + new TimeSpan(23, 59, 59);

            var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);
            // The live workspace supplies running mode and auto-stop timeout; if it comes back
            // null, the dereferences below throw and the outer catch logs it.
            var currentStatus = await _amazonSupportService.GetWorkSpace(account, region, workspace);

            // Usage is derived in stages through the cost optimizer: raw "UserConnected" data
            // points, then session data points, then sessions (shaped by running mode and
            // timeout), then a total of connected hours.
            var dataPoints =
                await _amazonCostOptimizerService.GetDataPoints(client, starttime, endtime, workspace,
                    "UserConnected");

            var sessionDataPoints = _amazonCostOptimizerService.GetSessionDataPoints(client, dataPoints);

            var sessions = await _amazonCostOptimizerService.GetUserSessions(client, sessionDataPoints, workspace,
                currentStatus.WorkspaceProperties.RunningMode,
                currentStatus.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes.GetValueOrDefault());

            var hoursInUse = _amazonCostOptimizerService.GetUserConnectedHours(sessions);

            // One day can hold at most 24 billable hours, so a computed 26.5 is stored as 24.
            if (hoursInUse > 24)
                hoursInUse = 24;

            try
            {
                // Upsert keyed on workspace, date and account; region is not part of the key. Any
                // and FirstOrDefaultAsync each issue their own query.
                if (db.DorlafenHours.Any(x =>
                        x.WorkspaceID == workspace && x.Date == date && x.AccountId == account))
                {
                    var dorlafenHours = await db.DorlafenHours.FirstOrDefaultAsync(x =>
                        x.WorkspaceID == workspace && x.Date == date && x.AccountId == account);

                    // Existing row: hours, mode and session count are overwritten, and the method
                    // returns without touching DirectoryWorkspaces.
                    dorlafenHours!.BillableHours = hoursInUse;
                    dorlafenHours.Mode = currentStatus.WorkspaceProperties.RunningMode;
                    dorlafenHours.Sessions = sessions.Count();

                    await db.SaveChangesAsync();
                    return;
                }

                // A new row is created only when the workspace is known in DirectoryWorkspaces for
                // this account and region; otherwise nothing is saved and nothing is logged.
                var directoryWorkspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x =>
                    x.WorkSpId == workspace && x.Account == account && x.Region == region);

                if (directoryWorkspace != null)
                {
                    // Directory ids and bundle come from the stored DirectoryWorkspace row, not
                    // from the live AWS workspace.
                    var newDorlafenHours = new DorlafenHours
                    {
                        WorkspaceID = workspace,
                        Date = date,
                        WorkSpaceDirectoryId = directoryWorkspace.DirectoryWorkspaceId,
                        Directory = directoryWorkspace.DirectoryId,
                        AccountId = account,
                        BillableHours = hoursInUse,
                        Region = region,
                        Bundle = directoryWorkspace.BundleId,
                        Mode = currentStatus.WorkspaceProperties.RunningMode,
                        Sessions = sessions.Count()
                    };
                    db.DorlafenHours.Add(newDorlafenHours);
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                // Database failures are caught here, separately from AWS failures, and carry their
                // own file message so the two can be told apart.
                _loggingService.CreateErrorLog($"Error getting hours in use: {ex.Message}",
                    nameof(AmazonWorkspaceDetailsService),
                    nameof(GetHoursInUse),
                    LoggingSeverity.Critical, ex);
                _amazonCoreService.WriteToFile($"SS1232 Error getting hours in use {workspace} - {ex.Message} {DateTime.Now}");
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error getting hours in use: {ex.Message}",
                nameof(AmazonWorkspaceDetailsService),
                nameof(GetHoursInUse),
                LoggingSeverity.Critical, ex);
            _amazonCoreService.WriteToFile(
                $"SS1237 Error getting hours in use for {workspace} - {ex.Message} {DateTime.Now}");
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="client"></param>
    /// <param name="account"></param>
    /// <param name="region"></param>
    public async Task<List<WorkspaceImage>> GetImagesFromAccount(IAmazonWorkSpaces client, string account, string region)
    {
        List<WorkspaceImage> response = [];

        try
        {
            var request = new DescribeWorkspaceImagesRequest();
            // The first page is fetched outside the inner try, so a failure here reaches the bare
            // outer catch and returns the empty list unlogged.
            var images = await client.DescribeWorkspaceImagesAsync(request);
            response.AddRange(images.Images);

            _amazonCoreService.GetNewJitterValue();

            while (!string.IsNullOrEmpty(images.NextToken))
            {
                // Each later page uses a fresh request carrying only the previous NextToken.
                request = new DescribeWorkspaceImagesRequest { NextToken = images.NextToken };
                try
                {
                    images = await client.DescribeWorkspaceImagesAsync(request);
                    response.AddRange(images.Images);
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog($"Error getting images from account: {ex.Message}",
                        nameof(AmazonWorkspaceDetailsService),
                        nameof(GetImagesFromAccount),
                        LoggingSeverity.Critical, ex);
                    _amazonCoreService.WriteToFile(
                        $"AWS API Not accepting requests AmazonServices 2954 {ex.Message} {DateTime.Now}");
                    // A failed later page returns the images gathered so far and skips the
                    // database sync entirely.
                    return response;
                }
            }

            try
            {
                // The sync runs in two passes on one context: first delete stored images missing
                // from AWS, then insert or refresh every image AWS returned.
                using var db = _contextFactory.CreateDbContext();
                //update Database

                //remove local images that are no longer present
                foreach (var image in db.Images
                             .Where(x => x.Account == account && x.Region == client.Config.RegionEndpoint.SystemName)
                             .ToList())
                try
                {
                    // Stored rows are matched by account and by the client's configured region
                    // endpoint, not the region argument. Each removal is saved on its own, so one
                    // failure affects only that image.
                    if (!response.Where(x => x.ImageId == image.ImageId).Any())
                    {
                        //image not found remote remove local
                        db.Images.Remove(image);
                        db.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    // Resetting the entity to Unchanged drops the pending delete, so later
                    // SaveChanges calls in the loop do not retry it and fail again.
                    db.Entry(image).State = EntityState.Unchanged;
                    _loggingService.CreateErrorLog($"Error removing image: {ex.Message}",
                        nameof(AmazonWorkspaceDetailsService),
                        nameof(GetImagesFromAccount),
                        LoggingSeverity.Critical, ex);
                }

                //Make sure ALL Available Images are in the Local Database
                foreach (var ami in response)
                    try
                    {
                        // Existence is checked by ImageId alone, across all accounts and regions;
                        // an ImageId already stored under another account is updated rather than
                        // inserted.
                        if (!db.Images.Where(x => x.ImageId == ami.ImageId).Any())
                        {
                            // Dereferences OperatingSystem and Updates; if either is null the
                            // exception is caught for this image only and the loop moves on.
                            var newImage = new Image
                            {
                                Description = ami.Description,
                                ErrorCode = ami.ErrorCode,
                                RequiredTenancy = ami.RequiredTenancy,
                                ErrorMessage = ami.ErrorMessage,
                                ImageId = ami.ImageId,
                                Name = ami.Name,
                                OperatingSystem = ami.OperatingSystem.Type,
                                State = ami.State,
                                Account = account,
                                Region = client.Config.RegionEndpoint.SystemName,
                                Updates = ami.Updates.Description,
                                UpdateAvailable = ami.Updates.UpdateAvailable ?? false
                            };

                            db.Images.Add(newImage);
                            db.SaveChanges();
                        }
                        else
                        {
                            // Only description, name, state, region and update fields are
                            // refreshed; account, operating system, tenancy and error fields keep
                            // their stored values.
                            var currentImage = db.Images.FirstOrDefault(x => x.ImageId == ami.ImageId);

                            //The image is found update local database
                            currentImage!.Description = ami.Description;
                            currentImage.ImageId = ami.ImageId;
                            currentImage.Name = ami.Name;
                            currentImage.State = ami.State;
                            currentImage.Region = client.Config.RegionEndpoint.SystemName;
                            currentImage.Updates = ami.Updates.Description;
                            currentImage.UpdateAvailable = ami.Updates.UpdateAvailable ?? false;
                            db.SaveChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Clearing the change tracker discards any half-added or modified entity
                        // from the failed image, so the next image's SaveChanges does not resend
                        // it.
                        db.ChangeTracker.Clear();
                        _loggingService.CreateErrorLog($"Error getting images from account: {ex.Message}",
                            nameof(AmazonWorkspaceDetailsService),
                            nameof(GetImagesFromAccount),
                            LoggingSeverity.Critical, ex);
                    }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error updating Images",
                    nameof(AmazonWorkspaceDetailsService),
                    nameof(GetImagesFromAccount),
                    LoggingSeverity.Critical, ex);
            }

            return response;
        }
        catch
        {
            return response;
        }
    }

    /// <summary>
    /// </summary>
    /// <param name="account"></param>
    /// <param name="region"></param>
    /// <param name="workspaceId"></param>
    /// <returns></returns>
    public async Task<WorkspaceDetails> GetWorkspaceDetails(string account, string region, string workspaceId)
    {
        // Returns null when AWS reports no matching workspace or when any call fails; the failure
        // is logged.
        try
        {
            var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);

            var request = new DescribeWorkspacesRequest
            {
                WorkspaceIds = [workspaceId]
            };

            var awsWs = await client.DescribeWorkspacesAsync(request);
            if (awsWs.Workspaces != null && awsWs.Workspaces.Any())
            {
                // Only the first workspace is used, matching the single id requested.
                var workspace = awsWs.Workspaces.FirstOrDefault();

                var statusRequest = new DescribeWorkspacesConnectionStatusRequest()
                {
                    WorkspaceIds = [workspace!.WorkspaceId]
                };

                var status = await client.DescribeWorkspacesConnectionStatusAsync(statusRequest);

                var wsCurrentStatus = status?.WorkspacesConnectionStatus.FirstOrDefault();
                int? unusedDays = null;

                // UnusedDays is the whole days between local now and the last connection: 3 days
                // 20 hours gives 3. It stays null when no connection was ever recorded.
                if (wsCurrentStatus?.LastKnownUserConnectionTimestamp != null)
                    unusedDays = (DateTime.Now - wsCurrentStatus.LastKnownUserConnectionTimestamp.Value).Days;

                return new WorkspaceDetails
                {
                    WorkSpId = workspace.WorkspaceId,
                    ComputerName = workspace.ComputerName,
                    BundleId = workspace.BundleId,
                    DirectoryId = workspace.DirectoryId,
                    ErrorMessage = workspace.ErrorMessage,
                    RunningMode = workspace.WorkspaceProperties.RunningMode,
                    ComputeTypeName = workspace.WorkspaceProperties.ComputeTypeName,
                    IpAddress = workspace.IpAddress,
                    State = workspace.State,
                    Protocol = workspace.WorkspaceProperties.Protocols.FirstOrDefault(),
                    LastConnect = wsCurrentStatus?.LastKnownUserConnectionTimestamp,
                    UnusedDays = unusedDays,
                    Username = workspace.UserName
                };
            }

            return null;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error fetching WorkSpace details for workspaceId: {workspaceId}",
                "AmazonWorkSpaceDetailsService",
                nameof(GetWorkspaceDetails),
                LoggingSeverity.Critical, ex);

            return null;
        }
    }

    /// <summary>
    /// With no filter the count runs in the database. A Func filter cannot be translated to SQL, so
    /// Count enumerates and tests every DirectoryWorkspace row in memory.
    /// </summary>
    public async Task<int> GetWorkSpaceStat(Func<DirectoryWorkspace, bool> filter = null)
    {
        using var db = _contextFactory.CreateDbContext();

        if (filter == null)
            return await db.DirectoryWorkspaces.CountAsync();

        return db.DirectoryWorkspaces.Count(filter);
    }

    public async Task<WorkspaceStats> GetWorkspaceStats()
    {
        var stats = new WorkspaceStats();
        // Several CloudWatch dashboard figures take priority over database counts; a metric of
        // zero is treated as "no data".
        var cloudMetrics = await _amazonCloudWatchService.DashboardMetrics();

        using var db = _contextFactory.CreateDbContext();

        // Workspaces idle since this date, 28 days before today, count as unused.
        var checkdate = DateTime.Today.AddDays(-28);

        var workspaces = await db.DirectoryWorkspaces.CountAsync();
        await db.DirectoryWorkspaces.CountAsync(x => x.State == "STOPPED");
        // Unhealthy prefers CloudWatch; when the metric is 0 it falls back to the count of rows in
        // state "UNHEALTHY" (metric 0, 4 such rows gives 4).
        var unhealthy = cloudMetrics.Unhealthy != 0
            ? cloudMetrics.Unhealthy
            : await db.DirectoryWorkspaces.CountAsync(x => x.State == "UNHEALTHY");
        var alwaysOn = await db.DirectoryWorkspaces.CountAsync(x => x.RunningMode == "ALWAYS_ON");
        var autoStop = await db.DirectoryWorkspaces.CountAsync(x => x.RunningMode == "AUTO_STOP");
        var connected = await db.DirectoryWorkspaces.CountAsync(x => x.ConnectionState == "CONNECTED");
        var standBy = await db.DirectoryWorkspaces.CountAsync(x => x.SecondaryWorkSpace);
        var directories = await db.Directories.CountAsync();
        var orphaned = await db.DirectoryWorkspaces.CountAsync(x => x.Orphaned);
        var adDisabled = await db.DirectoryWorkspaces.CountAsync(x => x.ADEnabled == false);
        // Unused skips standby workspaces. It counts those last connected on or before checkdate,
        // or never connected and created on or before checkdate.
        var unused = await db.DirectoryWorkspaces.CountAsync(x => !x.SecondaryWorkSpace && ((x.LastConnect <= checkdate) || (x.LastConnect == null && x.CreateDate <= checkdate)));

        // Regions counts distinct non-null directory regions.
        var regions = await db.Directories
            .Where(x => x.DirectoryRegion != null)
            .Select(x => x.DirectoryRegion)
            .Distinct()
            .CountAsync();

        stats.Regions = regions;
        // Stopped reflects only the CloudWatch metric, with no database fallback.
        stats.Stopped = cloudMetrics.Stopped != 0 ? cloudMetrics.Stopped : 0;
        // Healthy is total minus unhealthy: 100 workspaces with 7 unhealthy gives 93.
        stats.Healthy = workspaces - unhealthy;
        stats.Unhealthy = unhealthy;
        stats.Disconnects = cloudMetrics.Disconnect;
        stats.StandBy = standBy;
        stats.Total = workspaces;
        stats.Directories = directories;
        // Connected uses CloudWatch's UserConnected when non-zero, else the count of rows with
        // ConnectionState "CONNECTED".
        stats.Connected = cloudMetrics.UserConnected != 0 ? cloudMetrics.UserConnected : connected;
        stats.AlwaysOn = alwaysOn;
        stats.AutoStop = autoStop;
        stats.Orphaned = orphaned;
        stats.AdDisabled = adDisabled;
        stats.Unused = unused;

        var utcNow = DateTime.UtcNow;
        // Windows are measured back from UTC now; AddDays(-6) sets the start of the 7-day window.
        // The windows are nested, so each count includes the narrower ones.
        var last7Days = utcNow.AddDays(-6);
        var last24Hours = utcNow.AddDays(-1);
        var lastHour = utcNow.AddHours(-1);

        stats.AnomalyLast7Days = await db.AnomalyAlerts
            .Where(x => x.Status == AnomalyAlertStatus.Open && x.DetectedUtc >= last7Days)
            .CountAsync();
        stats.AnomalyLast24Hours = await db.AnomalyAlerts
            .Where(x => x.Status == AnomalyAlertStatus.Open && x.DetectedUtc >= last24Hours)
            .CountAsync();
        stats.AnomalyLastHour = await db.AnomalyAlerts
            .Where(x => x.Status == AnomalyAlertStatus.Open && x.DetectedUtc >= lastHour)
            .CountAsync();

        // All quota rows are loaded and bucketed in memory by percentage free.
        var quotaMetrics = await db.ServiceQuotaMetrics.AsNoTracking().ToListAsync();
        // Buckets: limit 0 or more than 20% free is healthy; over 10% up to 20% is warning; 10% or
        // less is low. So 20 is warning and 10 is low.
        stats.QuotasHealthy = quotaMetrics.Count(x => x.QuotaLimit == 0 || x.PercentageFree > 20);
        stats.QuotasWarning = quotaMetrics.Count(x => x.QuotaLimit > 0 && x.PercentageFree <= 20 && x.PercentageFree > 10);
        stats.QuotasLow = quotaMetrics.Count(x => x.QuotaLimit > 0 && x.PercentageFree <= 10);

        return stats;
    }

    public async Task<List<Compute>> GetAvailableComputeTypes(string account, string region)
    {
        // Client creation sits outside the try, so its exceptions reach the caller instead of the
        // fallback below.
        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);

        try
        {
            var describeWorkspaceBundlesRequest = new DescribeWorkspaceBundlesRequest
            {
                Owner = "Amazon"
            };

            var computes = new List<Compute>();

            var bundles = client.Paginators.DescribeWorkspaceBundles(describeWorkspaceBundlesRequest);

            if (bundles.Bundles != null)
            {
                // Adds one entry per bundle; Distinct then collapses repeats according to
                // Compute's own equality.
                await foreach (var bundle in bundles.Bundles)
                    computes.Add(bundle.ComputeType.Name);

                // If no bundles were returned, control falls through to the reflection fallback,
                // as it does after an error.
                if (computes.Any())
                    return computes.Distinct().ToList();
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog($"Error fetching available compute types: {ex.Message}",
                nameof(AmazonWorkspaceDetailsService),
                nameof(GetAvailableComputeTypes),
                LoggingSeverity.Critical, ex);
            _amazonCoreService.WriteToFile(
                $"AWS API Not accepting requests AmazonWorkspaceDetailsService 497: {ex.Message} {DateTime.Now}");
        }

        // Default to known standard compute types if none are found or error occurs
        return typeof(Compute)
            .GetFields(System.Reflection.BindingFlags.Public | 
                       System.Reflection.BindingFlags.Static | 
                       System.Reflection.BindingFlags.DeclaredOnly)
            .Where(f => f.FieldType == typeof(Compute))
            .Select(f => (Compute)f.GetValue(null)!)
            .ToList();
    }

    /// <summary>
    /// Updates the BYOL status for all workspaces associated with a specific bundle ID.
    /// </summary>
    /// <param name="bundleId">The unique identifier of the WorkSpace bundle.</param>
    /// <param name="byol">The new status: true for BYOL, false for licensed, null for undetermined.</param>
    /// <param name="cancellationToken">Cancellation Token.</param>
    public async Task SetWorkSpaceByol(string bundleId, bool? byol, CancellationToken cancellationToken)
    {
        // Sends a single UPDATE through ExecuteUpdateAsync, which bypasses change tracking and
        // needs no SaveChanges.
        using var db = _contextFactory.CreateDbContext();
        var workspacesQuery = db.DirectoryWorkspaces
            .Where(x => x.BundleId == bundleId);

        // Only rows whose value would change are touched. With byol true, rows holding null or
        // false are set and rows already true are skipped.
        if (byol.HasValue)
        {
            var newValue = byol.Value;
            workspacesQuery = workspacesQuery.Where(x => !x.Byol.HasValue || x.Byol.Value != newValue);
        }
        else
        {
            // With byol null, only rows that currently hold a value are cleared back to null.
            workspacesQuery = workspacesQuery.Where(x => x.Byol.HasValue);
        }

        await workspacesQuery.ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Byol, byol), cancellationToken);
    }
}
