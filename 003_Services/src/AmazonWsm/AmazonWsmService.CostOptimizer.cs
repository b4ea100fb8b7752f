/*
 * Imports daily cost-optimizer CSV reports from an S3 bucket into the Hours table, and prices each
 * row to get its total cost and a possible saving. It also turns CloudWatch five-minute maximum
 * data points for a workspace into billed hours per session, and refreshes stored charge rows from
 * a remote JSON endpoint. ImportCostOptimiserDataFromS3 checks the account, builds the object key
 * with DetermineKeyName, and reads yesterday's dated folder through ProcessCostOptimizerFile. If
 * that object does not exist, it tries the folder from two days back. ProcessCostOptimizerFile
 * parses each row with ExtractDataLineFromFile. For the metric path, callers chain GetDataPoints,
 * GetSessionDataPoints, GetUserSessions and GetUserConnectedHours in that order.
 */
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.S3;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Services.AmazonWsm.Facades;

namespace Services.AmazonWsm
{
    /// <summary>
    /// Holds no state of its own beyond the two injected services; the database context and AWS
    /// clients are passed into each call, so callers own their lifetime and the timing of saves.
    /// </summary>
    public class AmazonCostOptimizerService : IAmazonCostOptimizerService
    {
        /// <summary>
        /// Used here only for WriteToFile, which writes plain-text progress and error lines
        /// alongside the structured logs.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly ILoggingService _loggingService;

        public AmazonCostOptimizerService(IAmazonCoreService awsCoreService, ILoggingService loggingService)
        {
            _amazonCoreService = awsCoreService;
            _loggingService = loggingService;
        }

        /// <summary>
        /// Get the original aws metric data for datapoints for a specific workspace
        /// </summary>
        public async Task<List<Datapoint>> GetDataPoints(IAmazonCloudWatch client, DateTime starttime, DateTime endtime, string workspace, string metric)
        {
            // This single dimension restricts the statistics to one workspace id, and the same
            // list is attached to the request below.
            var dimensions = new List<Dimension>
            {
                new Dimension { Name = "WorkspaceId", Value = workspace }
            };

            var base_metric = new Metric
            {
                Namespace = "AWS/WorkSpaces",
                MetricName = "UserConnected",
                Dimensions = dimensions,
            };

            var metricStat = new MetricStat
            {
                Period = 300,
                Metric = base_metric,
                Stat = "Maximum"
            };

            var query = new List<MetricDataQuery>
            {
                new MetricDataQuery
                {
                    Id = "statistic",
                    ReturnData = true,
                    MetricStat = metricStat
                }
            };

            // Asking for the Maximum over 300-second periods makes each returned Datapoint cover
            // five minutes, which is the unit GetUserSessions counts in (12 points per hour). The
            // metric name comes from the caller's metric argument.
            GetMetricStatisticsRequest request = new()
            {
                StartTime = starttime,
                EndTime = endtime,
                MetricName = metric,
                Namespace = "AWS/WorkSpaces",
                Period = 300,
                Statistics = new List<string> { "Maximum" },
                Dimensions = dimensions
            };
            // Any exception from the call is logged and an empty list is returned, so an empty
            // result can mean either no data in the range or a failed request.
            try
            {
                GetMetricStatisticsResponse response = await client.GetMetricStatisticsAsync(request);

                // A null Datapoints collection is turned into an empty list so callers can iterate
                // without a null check.
                if (response.Datapoints == null)
                {
                    return new List<Datapoint>();
                }

                return response.Datapoints;
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonCostOptimizerService", "GetDataPoints", LoggingSeverity.Error, e);
            }
            return new List<Datapoint>();
        }

        /// <summary>
        /// GetUserSessions walks points in list order and treats neighbouring entries as
        /// consecutive five-minute slots, so this ascending sort by Timestamp must run before it.
        /// The client argument is not needed for the sort.
        /// </summary>
        public List<Datapoint> GetSessionDataPoints(IAmazonCloudWatch client, List<Datapoint> dataPoints)
        {
            return dataPoints.OrderBy(c => c.Timestamp).ToList();
        }

        /// <summary>
        /// Adds up the per-session hours produced by GetUserSessions; an empty list gives 0.
        /// </summary>
        public int GetUserConnectedHours(List<int> sessions)
        {
            int totalhours = 0;
            foreach (int hours in sessions)
            {
                totalhours = totalhours + hours;
            }
            return totalhours;
        }

        /// <summary>
        ///  client: IAmazonCloudWatch, dataPoints: List<Datapoint>, workspace: string
        ///  will pass back a list of hours for each session
        /// </summary>
        public async Task<List<int>> GetUserSessions(IAmazonCloudWatch client, List<Datapoint> sessionPoints,
            string workspace, string mode, int autoStopminutes)
        {
            /* Will return the hours connected to a workspace */
            List<int> totalHours = new List<int>();
            bool sessionActive = false; /* a session is in progress */
            int zeroUserCount = 0; /* how many points with 0 users connected */
            int startPoint = 0; /* the start point of the session */
            int endPoint = 0; /* the end point of the session */
            int currentPoint = 0; /* current point being checked */
            decimal carriedSeconds = 0; /* carried seconds from last session */
            int idleCount = 0; /* idle points seen before the current session started */
            // Hours of the session most recently closed or extended, recomputed from point counts
            // each time a session ends.
            int currentHours = 0;
            // Used to recognise the last point, where a session that is still open has to be
            // closed without a following zero.
            int dataPointCount = sessionPoints.Count;

            try
            {
                foreach (Datapoint point in sessionPoints)
                {
                    // Only exact 1 and 0 maxima are handled; any other value, or a point with no
                    // Maximum, matches no branch and only advances currentPoint.
                    if (point.Maximum == 1)
                    {   /* user connected */
                        if (!sessionActive)
                        {
                            sessionActive = true;
                            // The run of zero points just before this session is kept in
                            // idleCount, which later decides whether the auto-stop hours are
                            // added. A session that starts on the very last point is never closed,
                            // so it adds nothing.
                            idleCount = zeroUserCount;
                            zeroUserCount = 0;
                            startPoint = currentPoint;
                            endPoint = currentPoint + 1;
                        }
                        else if (sessionActive && currentPoint == dataPointCount - 1)
                        {
                            //session still running at end of data points
                            currentHours = (int)Math.Ceiling(Convert.ToDecimal(endPoint + 1 - startPoint) / 12);
                            // endPoint was last set at the previous point, so the +1 includes the
                            // final point. Example: start 10 and last point 19 give endPoint 19,
                            // so 19 + 1 - 10 = 10 points, and ceil(10 / 12) = 1 hour.
                            totalHours.Add(currentHours);
                        }
                        else
                        {
                            // session is active but hasn;t ended
                            zeroUserCount = 0;
                            // endPoint is kept one past the last connected point, so endPoint -
                            // startPoint is the number of connected points.
                            endPoint = currentPoint + 1;
                        }
                    }
                    else if (point.Maximum == 0 && sessionActive)
                    {   /* session is active,so zero user connections tells us user has disconnected */

                        // Despite its name this holds a count of five-minute points, not seconds;
                        // dividing by 12 turns it into hours. Example: points 3 to 8 connected
                        // give endPoint 9, so 6 points and ceil(6 / 12) = 1 hour, while 13 points
                        // give 2.
                        decimal seconds = (endPoint - startPoint);
                        currentHours = (int)Math.Ceiling(seconds / 12);

                        // Any mode other than exactly "ALWAYS_ON" is treated as auto-stop. The
                        // idle threshold autoStopminutes / 5 converts minutes to points, and the
                        // added autoStopminutes / 60 uses integer division. So 60 minutes means 12
                        // idle points and adds 1 hour, while 30 minutes means 6 points and adds 0.
                        if (mode != "ALWAYS_ON")
                        {
                            //AutoStop

                            if (idleCount >= (autoStopminutes / 5))
                            {

                                //end of session ,disconnected and auto stop time expired
                                totalHours.Add(currentHours + (autoStopminutes / 60));
                                // The point count of this session is kept so that a following
                                // session which starts inside the auto-stop window can be added
                                // onto it.
                                carriedSeconds = seconds;
                            }
                            else if (idleCount < (autoStopminutes / 5))
                            {
                                // LastOrDefault returns 0 on an empty list, so the first closed
                                // session always takes this branch, as does a session following
                                // one that recorded 0 hours.
                                if (totalHours.LastOrDefault() == 0)
                                {
                                    carriedSeconds = seconds;
                                    totalHours.Add(currentHours + (autoStopminutes / 60));
                                }
                                else
                                {
                                    //session immediately following another one,  add their values
                                    seconds = seconds + carriedSeconds;
                                    // Example: carried 10 points plus 5 new points give 15, and
                                    // ceil(15 / 12) = 2. This branch adds no entry to totalHours;
                                    // the merged count lives only in carriedSeconds and
                                    // currentHours.
                                    currentHours = (int)Math.Ceiling(seconds / 12);
                                    carriedSeconds = seconds;
                                }
                            }

                        }
                        else
                        {
                            //Always on 
                            totalHours.Add(currentHours);
                        }
                        // Resetting here lets the next 1 point start a fresh session. Counting
                        // this zero point starts the idle run that becomes the next session's
                        // idleCount.
                        sessionActive = false;
                        endPoint = 0;
                        startPoint = 0;
                        zeroUserCount++;
                    }
                    else if (point.Maximum == 0 && !sessionActive)
                    {   /* session is not active count point */
                        // Counts consecutive zero points; zeros before the first session also
                        // count, so they become the first session's idleCount.
                        zeroUserCount++;
                    }

                    // Must advance for every point, including those that match no branch, because
                    // it supplies the start and end indexes and the last-point test.
                    currentPoint++; /* current point in our list */

                }
                // Each entry is one session's hours, in the order the sessions closed.
                return totalHours;
            }
            catch (Exception exception)
            {
                // On an exception the hours gathered before the failing point are still returned
                // after logging.
                _loggingService.CreateErrorLog(exception.Message, "AmazonCostOptimizerService", "GetUserSessions", LoggingSeverity.Error, exception);
            }
            return totalHours;
        }

        /// <summary>
        /// The result depends only on the account's CostOptimizer flag; a null account gives false.
        /// </summary>
        private bool IsUsingCostOptimizer(PortalConfiguration configuration, AWSAccount? awsAccount)
        {

            return awsAccount != null ? awsAccount.CostOptimizer : false;
        }


        /// <summary>
        /// Builds the S3 object name that ImportCostOptimiserDataFromS3 appends to the dated folder
        /// path.
        /// </summary>
        private string DetermineKeyName(bool dryRun, string version, string region, string account, string directory)
        {
            string keyName = dryRun
                ? $"{region}_{account}_{directory}_daily_dry-run.csv"
                : $"{region}_{account}_{directory}_daily.csv";

            // Version "2.4" leaves the account out of the name, and dry-run inserts "dry-run"
            // before "daily". Example with region r, account a, directory d and no dry-run:
            // "r_a_d_daily.csv" for other versions, "r_d_daily.csv" for "2.4".
            if (version == "2.4")
            {
                keyName = dryRun
                    ? $"{region}_{directory}_dry-run_daily.csv"
                    : $"{region}_{directory}_daily.csv";
            }
            else
            {
                keyName = dryRun
                    ? $"{region}_{account}_{directory}_dry-run_daily.csv"
                    : $"{region}_{account}_{directory}_daily.csv";
            }

            // If yesterday was the last day of its month, every "daily" in the name becomes
            // "end-of-month". Example: a run on the first of a month gives
            // "r_a_d_end-of-month.csv". The choice follows the local clock at call time.
            var dateFetched = DateTime.Now.AddDays(-1);
            if (DateTime.DaysInMonth(dateFetched.Year, dateFetched.Month) == dateFetched.Day)
            {
                keyName = keyName.Replace("daily", "end-of-month");
            }
            return keyName;
        }

        /// <summary>
        /// Reads one report object, skips its header line, and builds one priced Hours item per
        /// remaining line. Rows that throw are logged and skipped, so the returned list can be
        /// shorter than the file.
        /// </summary>
        private async Task<List<Hours>> ProcessCostOptimizerFile(string bucketName, string latestFile, string region, string directory, string account, bool drymode, IAmazonS3 s3Client, WsmContext db)
        {
            // Limits the cost-mapping warning to the first failure in a file, so a bad pricing
            // setup logs once rather than once per row.
            int errorCount = 0;
            List<Hours> hoursList = new List<Hours>();
            _amazonCoreService.WriteToFile("Reading Cost Optimizer File from " + bucketName + "/" + latestFile);
            _loggingService.CreateLog("Read Cost Optimizer file", "Read Cost Optimizer file " + latestFile, "", "", "System", LoggingSeverity.Normal, "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LogSource.Service);

            // Returns before any S3 call when the database has no workspace for this directory and
            // account pair.
            if (!await db.DirectoryWorkspaces.AnyAsync(x => x.DirectoryId == directory && x.Account == account))
            {
                return hoursList;
            }

            _loggingService.CreateLog("Process Cost OptimizerFile", "Reading Cost Optimizer File from " + bucketName + " " + latestFile, null, null, "System", LoggingSeverity.Debug, "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LogSource.Service);
            // Every exception is caught below except an S3 error whose message contains "does not
            // exist". That one propagates to ImportCostOptimiserDataFromS3, which uses it to fall
            // back to the previous day's folder.
            try
            {
                // Get the CSV file from S3
                var request = new Amazon.S3.Model.GetObjectRequest
                {
                    BucketName = bucketName,
                    Key = latestFile
                };

                using (var response = await s3Client.GetObjectAsync(request))
                using (var responseStream = response.ResponseStream)
                using (var reader = new StreamReader(responseStream))
                {
                    string title = response.Metadata["x-amz-meta-title"];
                    string contentType = response.Headers["Content-Type"];
                    int count = 0;

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // count 0 is the header line, which is skipped; after that count only
                        // numbers rows in error messages.
                        if (count == 0)
                        {
                            count++;
                            continue;
                        }
                        else
                        {
                            // Process the CSV line
                            try
                            {
                                // split the line
                                DateTime today = DateTime.Today;
                                // Every row is stamped with yesterday's date from DateTime.Today,
                                // including rows read from the two-days-back file in the fallback
                                // path.
                                DateTime dateFetched = today.AddDays(-1);

                                Hours listItem = await ExtractDataLineFromFile(line, region, directory, account, dateFetched, db);

                                // This lookup matches on workspace id alone, while
                                // ExtractDataLineFromFile also filters by directory. The volume
                                // caps of 100 and 175 are written onto the loaded entity itself,
                                // not onto a copy.
                                var directoryWorkspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == listItem.WorkspaceID);
                                // Catch any values over the database set values (max) for volume data so we don't exceed it being recorded
                                if (directoryWorkspace != null && directoryWorkspace.UserVolume > 100)
                                    directoryWorkspace.UserVolume = 100;
                                if (directoryWorkspace != null && directoryWorkspace.RootVolume > 175)
                                    directoryWorkspace.RootVolume = 175;

                                // With no matching workspace row, pricing uses 80 root, 10 user
                                // volume and no BYOL. A null result sends the row to the fallback
                                // branch below.
                                UsageTypeMapping? classification = AmazonPricingResolver.ResolveUsageTypeMapping(
                                    region, directoryWorkspace?.OsVersion, listItem.BundleType,
                                    directoryWorkspace?.RootVolume ?? 80, directoryWorkspace?.UserVolume ?? 10, directoryWorkspace?.Byol ?? false);

                                if (classification != null)
                                {
                                    try
                                    {
                                        // The three price codes are resolved for the row's fetch
                                        // date; any code without a pricing line yields a price of
                                        // 0 below.
                                        var initialMapping = AmazonWorkSpacePricingLineResolver
                                            .Resolve(db, classification?.AutoStopInitialCode, directoryWorkspace?.Byol ?? false, listItem.DateFetched);
                                        var hourlyMapping = AmazonWorkSpacePricingLineResolver
                                            .Resolve(db, classification?.AutoStopHourlyCode, directoryWorkspace?.Byol ?? false, listItem.DateFetched);
                                        var monthlyMapping = AmazonWorkSpacePricingLineResolver
                                            .Resolve(db, classification?.AlwaysOnMonthlyCode, directoryWorkspace?.Byol ?? false, listItem.DateFetched);

                                        listItem.InitialCost = initialMapping?.PricingLine?.PricePerUnit ?? 0;
                                        listItem.HourlyCost = hourlyMapping?.PricingLine?.PricePerUnit ?? 0;
                                        listItem.MonthlyCost = monthlyMapping?.PricingLine?.PricePerUnit ?? 0;

                                        // Projects month-to-date hours onto the full month.
                                        // Example: 40 billable hours on day 10 of a 30-day month
                                        // give 40 / 10 × 30 = 120.
                                        double monthlyBillableHours = listItem.BillableHours != 0
                                            ? ((double)listItem.BillableHours / listItem.DateFetched.Day) * DateTime.DaysInMonth(listItem.DateFetched.Year, listItem.DateFetched.Month)
                                            : 0;

                                        // The projected monthly hours are compared with
                                        // UsageThreshold, which is 83 when the file has "n/a". The
                                        // saving itself uses month-to-date BillableHours. Example
                                        // for ALWAYS_ON below threshold, with monthly 30, initial
                                        // 10, hourly 0.2 and 40 hours: 30 - (10 + 8) = 12. When
                                        // the threshold test fails, Saving is not assigned.
                                        double hoursConnectedAsPercent = monthlyBillableHours;
                                        if (listItem.InitialMode == "ALWAYS_ON")
                                        {
                                            if (hoursConnectedAsPercent < listItem.UsageThreshold)
                                            {
                                                listItem.Saving = listItem.MonthlyCost - (listItem.InitialCost + (listItem.HourlyCost * listItem.BillableHours));
                                            }
                                        }
                                        else
                                        {
                                            if (hoursConnectedAsPercent > listItem.UsageThreshold)
                                            {
                                                listItem.Saving = (listItem.InitialCost + (listItem.HourlyCost * listItem.BillableHours)) - listItem.MonthlyCost;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure here keeps whatever costs were already set and
                                        // still lets the row be added after TotalCost is computed.
                                        if (errorCount == 0)
                                        {
                                            _loggingService.CreateErrorLog($"Error fetching cost mapping for {listItem.BundleType} {directoryWorkspace?.Byol}", "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LoggingSeverity.Warning, ex);
                                            errorCount++;
                                        }
                                    }
                                }
                                else
                                {
                                    // Fallback from UsageTypeLookup
                                    var lookupResult = AmazonPricingHelper.UsageTypeLookup(region, listItem.BundleType, directoryWorkspace?.RootVolume ?? 80,
                                        directoryWorkspace?.UserVolume ?? 10);

                                    // Costs are zeroed only when the lookup returns null, while
                                    // the error log below is written for every row that reaches
                                    // this branch.
                                    if (lookupResult == null)
                                    {
                                        listItem.InitialCost = 0;
                                        listItem.HourlyCost = 0;
                                        listItem.MonthlyCost = 0;
                                    }
                                    _loggingService.CreateErrorLog($"Unable to map cost for {listItem.BundleType} {region}", "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LoggingSeverity.Error, null);

                                }
                                // Either mode being ALWAYS_ON bills the flat monthly price;
                                // otherwise the cost is initial plus hourly × hours. Example: 10 +
                                // 0.2 × 40 = 18.
                                if (listItem.InitialMode == "ALWAYS_ON" || listItem.NewMode == "ALWAYS_ON")
                                {
                                    listItem.TotalCost = listItem.MonthlyCost;
                                }
                                else
                                {
                                    listItem.TotalCost = listItem.InitialCost + (listItem.HourlyCost * listItem.BillableHours);
                                }
                                // Only rows that got this far without an exception are returned; a
                                // failure anywhere above skips the row.
                                hoursList.Add(listItem);
                            }
                            catch (Exception ex)
                            {
                                _amazonCoreService.WriteToFile("AS3625 Error reading CO file " + count + " " + ex.Message + " " + DateTime.Now);
                                _loggingService.CreateErrorLog("Error reading cost optimizer file " + count, "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LoggingSeverity.Error, ex);
                                count++;
                            }
                            count++;
                        }
                    }
                }
            }
            catch (Exception exception) when (!(exception is AmazonS3Exception s3Ex && s3Ex.Message.Contains("does not exist")))
            {
                // Any failure fetching or reading the object, other than a missing object, is
                // logged here, and the rows parsed so far are returned instead of the error being
                // rethrown.
                _loggingService.CreateErrorLog("Error Processing Cost Optimizer File " + directory, "AmazonCostOptimizerService", "ProcessCostOptimizerFile", LoggingSeverity.Error, exception);
            }
            // Holds all rows parsed so far, including when a non-missing-object exception stopped
            // the read partway.
            return hoursList;
        }

        /// <summary>
        /// Splits on plain commas with no quoting and maps columns 0 to 6 onto an Hours item. A
        /// line with fewer than seven fields throws IndexOutOfRangeException to the per-row catch
        /// in ProcessCostOptimizerFile.
        /// </summary>
        private async Task<Hours> ExtractDataLineFromFile(string line, string region, string directory, string account, DateTime dateFetched, WsmContext db)
        {
            /* The Cost Optimizer has already extracted the values needed for the report, so this method
             * extracts the line using the indexes of each value to make a new Hours object. 
             */
            var lineInfo = line.Split(','); /* break down values in this sections */
            string lineWorkSpaceId = lineInfo[0];
            // Only supplies WorkSpaceDirectoryId; a missing row leaves that value null.
            var directoryWorkspace = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.WorkSpId == lineWorkSpaceId && x.DirectoryId == directory);
            int thresholdValue = 0;
            int billableHours = 0;

            // A non-numeric threshold other than "n/a" throws from Convert here, outside the try
            // below, so the whole row is skipped by the caller.
            if (lineInfo[2] != "n/a")
            {
                thresholdValue = Convert.ToInt32(lineInfo[2]);
            }
            else
            {
                thresholdValue = 83;
            }

            try
            {
                // A decimal value goes through double, and Convert.ToInt32 rounds to nearest with
                // halves to even, so 12.5 becomes 12 and 13.5 becomes 14. A parse failure is
                // logged and leaves billableHours at 0.
                if (lineInfo[1].Contains("."))
                {
                    billableHours = Convert.ToInt32(Convert.ToDouble(lineInfo[1]));
                }
                else
                {
                    billableHours = Convert.ToInt32(lineInfo[1]);
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AmazonCostOptimizerService", "ExtractDataLineFromFile", LoggingSeverity.Error, ex);
            }
            return new Hours
            {
                WorkspaceID = lineInfo[0],
                BillableHours = billableHours,
                UsageThreshold = thresholdValue,
                ChangeReported = lineInfo[3],
                BundleType = lineInfo[4],
                InitialMode = lineInfo[5],
                NewMode = lineInfo[6],
                DateFetched = dateFetched,
                Region = region,
                Directory = directory,
                WorkSpaceDirectoryId = directoryWorkspace?.DirectoryWorkspaceId,
                AccountId = account
            };
        }

        /// <summary>
        /// Entry point for one directory in one account. It runs only when the directory has
        /// workspaces and the account has CostOptimizer set. Any exception from these checks,
        /// including a missing account row, ends in the outer catch and is only logged.
        /// </summary>
        public async Task ImportCostOptimiserDataFromS3(IAmazonS3 s3Client, string directory, string region, string account, WsmContext db)
        {
            try
            {
                var configuration = db.PortalConfiguration.FirstOrDefault(); /* Get basic setup info */
                var awsAccount = db.AWSAccounts.FirstOrDefault(x => x.AccountId == account); /* Get the detail for the account being used */
                if (db.DirectoryWorkspaces.Where(x => x.DirectoryId == directory).Count() != 0 && awsAccount.CostOptimizer)
                {
                    var directoryAccount = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == directory);
                    bool drymode = awsAccount.DryRun;
                    string bucketName = awsAccount.CostBucket;

                    if (awsAccount != null && !string.IsNullOrEmpty(awsAccount.CostBucket))
                    {
                        bucketName = awsAccount.CostBucket;
                        drymode = awsAccount.DryRun;
                    }

                    // The key is computed once from the current clock and reused for both the
                    // yesterday and the two-days-back attempt, so the end-of-month choice follows
                    // yesterday's date in both.
                    var keyName = DetermineKeyName(drymode, awsAccount.COVersion, region, account, directory);
                    bool firstCheckFailed = false;

                    try
                    {
                        // The folder path is year/MM/dd with zero-padded month and day, for
                        // example month 3 and day 5 give ".../03/05/" followed by the key name.
                        DateTime firstCheckDate = DateTime.Now.AddDays(-1);

                        /* Get the latest cost optimiser file file from the S3 bucket - the file configuration is DEFINED by AWS - latest daily file per day */
                        string latestfile = $"{firstCheckDate.Year}/{firstCheckDate.Month.ToString("00")}/{firstCheckDate.Day.ToString("00")}/{keyName}";
                        // Skips the import when Hours already has rows for this account, directory
                        // and yesterday's date, so a rerun on the same day adds no duplicates.
                        // When skipped, firstCheckFailed stays false and no fallback runs.
                        if (!await db.Hours.AnyAsync(x => x.AccountId == account && x.Directory == directory && x.DateFetched.Date == firstCheckDate.Date))
                        {
                            try
                            {
                                // Rows are added and saved only when processing returns. A missing
                                // object arrives here as the AmazonS3Exception rethrown by
                                // ProcessCostOptimizerFile.
                                var hoursList = await ProcessCostOptimizerFile(bucketName, latestfile, region, directory, account, drymode, s3Client, db);
                                db.Hours.AddRange(hoursList);
                                await db.SaveChangesAsync();
                            }
                            catch (Amazon.S3.AmazonS3Exception awsEx)
                            {
                                // The fallback is chosen by matching the exception message text,
                                // the same test ProcessCostOptimizerFile uses to let the exception
                                // through.
                                if (awsEx.Message.Contains("does not exist"))
                                {
                                    _amazonCoreService.WriteToFile("AS 3642 File Not Found, Will check previous day " + directory + " " + awsEx.Message + " " + DateTime.Now);
                                    firstCheckFailed = true;
                                    _loggingService.CreateErrorLog("File Not Found, checking previous day " + directory, "AmazonCostOptimizerService", "ImportCostOptimizer", LoggingSeverity.Error, awsEx);
                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("Error getting CO file A4168 " + directory + " " + awsEx.Message + " " + DateTime.Now);
                                    _loggingService.CreateErrorLog("Error getting CO file for directory: " + directory, "AmazonCostOptimizerService", "ImportCostOptimizer", LoggingSeverity.Error, awsEx);
                                }
                            }
                            catch (Exception exception)
                            {
                                _amazonCoreService.WriteToFile("Error getting CO file A4173 " + exception.Message + " " + DateTime.Now);
                                _loggingService.CreateErrorLog("Error getting CO file" + directory, "AmazonCostOptimizerService", "ImportCostOptimizer", LoggingSeverity.Error, exception);
                            }
                        }

                        // Set only for a missing yesterday object. The two-days-back import has no
                        // check for rows that already exist.
                        if (firstCheckFailed)
                        {
                            try
                            {
                                DateTime secondCheckDate = DateTime.Now.AddDays(-2);
                                // Only the folder date changes here; rows from this file are still
                                // stamped with yesterday's date inside ProcessCostOptimizerFile.
                                latestfile = $"{secondCheckDate.Year}/{secondCheckDate.Month.ToString("00")}/{secondCheckDate.Day.ToString("00")}/{keyName}";
                                var hoursList = await ProcessCostOptimizerFile(bucketName, latestfile, region, directory, account, drymode, s3Client, db);
                                db.Hours.AddRange(hoursList);
                                await db.SaveChangesAsync();
                            }
                            catch (Amazon.S3.AmazonS3Exception awsEx)
                            {
                                if (awsEx.Message.Contains("does not exist"))
                                {
                                    _amazonCoreService.WriteToFile("AS4282 File Not Found, Will check previous day " + directory + " " + awsEx.Message + " " + DateTime.Now);
                                    _loggingService.CreateErrorLog("File Not Found, checking previous day " + directory, "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, awsEx);

                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("AS4286 Error getting CO file " + directory + " " + awsEx.Message + " " + DateTime.Now);
                                    _loggingService.CreateErrorLog("Error getting cost optimiser file " + directory, "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, awsEx);
                                }
                            }
                            catch (Exception exception)
                            {
                                _amazonCoreService.WriteToFile("AS4291 Error getting CO file " + exception.Message + " " + DateTime.Now);
                                _loggingService.CreateErrorLog("Error getting CO file", "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, exception);
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        _amazonCoreService.WriteToFile("AS4298 Error Reading Cost Optimizer File for " + directory + " " + ex2.Message + " " + DateTime.Now);
                        _loggingService.CreateErrorLog("Error Reading Cost Optimizer File for " + directory, "AmazonCostOptimizerService", "ImportCostOptimizerDataFromS3", LoggingSeverity.Error, ex2);
                    }


                }


            }
            catch (Exception exception)
            {
                _loggingService.CreateErrorLog(exception.Message, "AmazonCostOptimizerService", "ImportCostOptmiserDataFromS3", LoggingSeverity.Error, exception);
            }
        }
        /// <summary>
        /// Downloads a JSON list of WorkspaceCharge and upserts each item, keyed on region, bundle,
        /// root and user volume. A non-success status leaves the table unchanged, and any exception
        /// is logged rather than thrown.
        /// </summary>
        public async Task GetChargeData(WsmContext db)
        {
            try
            {
                string url = Models.Helpers.AppInfo.LicensingUrl + "/api/license/";
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri(url);
                    httpClient.DefaultRequestHeaders.Clear();

                    // Set the Accept header to indicate that you expect JSON in the response
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    // Make the GET request
                    var response = await httpClient.GetAsync("GetChargeData?apiKey=YOUR_API_KEY");

                    // Matching items get their four price fields overwritten, and others are
                    // inserted. Changes are saved after every item, so a failure midway keeps the
                    // items already processed.
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var charges = Newtonsoft.Json.JsonConvert
                        .DeserializeObject<List<WorkspaceCharge>>(content);

                        if (charges.Any())
                        {
                            foreach (var charge in charges)
                            {
                                /* Check if the charge already exists for this region/bundle/root/user volume, if so update it */
                                var existingCharge = await db.WorkspaceCharges.FirstOrDefaultAsync(x =>
                                    x.Region == charge.Region &&
                                    x.Bundle == charge.Bundle &&
                                    x.Root == charge.Root &&
                                    x.User == charge.User);
                                if (existingCharge != null)
                                {
                                    existingCharge.Monthly = charge.Monthly;
                                    existingCharge.Initial = charge.Initial;
                                    existingCharge.Hourly = charge.Hourly;
                                    existingCharge.UsageThreshold = charge.UsageThreshold;
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    // Zeroing the key keeps the id from the response out of this
                                    // database; with EF's default convention a zero int key is
                                    // treated as unset on insert.
                                    charge.ChargeeId = 0;
                                    db.WorkspaceCharges.Add(charge);
                                    await db.SaveChangesAsync();
                                }
                            }

                            _amazonCoreService.WriteToFile("Get Charge Data Completed " + DateTime.Now.ToString());
                            _loggingService.CreateLog("Get Charge Data", "Get Charge Data", "", "", "System", LoggingSeverity.Debug, "AmazonCostOptimizerService", "GetChargeData", LogSource.Service);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _amazonCoreService.WriteToFile("Error Charge Data " + exception.Message + " " + DateTime.Now.ToString());
                _loggingService.CreateErrorLog("Error Charge Data", "AmazonCostOptimizerService", "GetChargeData", LoggingSeverity.Error, exception);
            }
        }
    }
}
