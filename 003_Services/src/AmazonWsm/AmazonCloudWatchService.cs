/*
 * Reads Amazon WorkSpaces and AppStream telemetry from CloudWatch metrics and CloudWatch Logs
 * Insights, one account and region at a time, using clients built by IAmazonClientFactory. Metric
 * methods either render a widget PNG and return it as a data URI, or fetch datapoints, sort them
 * by time and pass them to SegmentByGap, which splits a series wherever a sample is missing. Logs
 * Insights methods start a query, poll until it completes and map each row's fields onto DTOs, and
 * some then add computer and user names from the database. Two methods write to the database:
 * UpdateCloudWatchMetrics sums per-directory counts into the CloudWatchMetrics row that
 * DashboardMetrics reads back, and GetLatencyForAll stores per-WorkSpace latency snapshots. Most
 * failures are logged through ILoggingService and turned into an empty result rather than thrown.
 */
namespace Services.AmazonWsm
{
    using System;
    using System.Text.RegularExpressions;

    using Amazon.CloudWatch;
    using Amazon.CloudWatch.Model;
    using Amazon.CloudWatchLogs;
    using Amazon.CloudWatchLogs.Model;

    using Microsoft.EntityFrameworkCore;

    using Models;
    using Models.Context;
    using Models.Amazon;
    using Models.AnomalyDetection;
    using Models.Dto;
    using Models.WorkspaceAdvisor;

    using Newtonsoft.Json;

    /// <summary>
    /// Holds only injected services and two static settings, so each method builds its own
    /// CloudWatch or Logs client per call and, where it touches the database, its own short-lived
    /// context.
    /// </summary>
    public class AmazonCloudWatchService : IAmazonCloudWatchService
    {
        /// <summary>
        /// Factory for WsmContext instances; each database method creates and disposes its own
        /// context rather than sharing one across calls or threads.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly ILoggingService _loggingService;
        
        /// <summary>
        /// Static, so every construction of this service overwrites the value for all instances
        /// with whatever IAmazonCoreService.GetRetries returns at that moment.
        /// </summary>
        public static int MaxRetries;
        /// <summary>
        /// Static like MaxRetries and filled the same way, from IAmazonCoreService.GetJitter, each
        /// time an instance is constructed.
        /// </summary>
        public static int Jitter;

        public AmazonCloudWatchService(
            IDbContextFactory<WsmContext> contextFactory,
            IAmazonCoreService amazonCoreService,
            ILoggingService loggingService, 
            IAmazonClientFactory amazonClientFactory)
        {
            _contextFactory = contextFactory; 
            _amazonCoreService = amazonCoreService;
            _amazonClientFactory = amazonClientFactory;
            _loggingService = loggingService;
            // Writing to the static fields here means the most recently constructed instance
            // decides MaxRetries and Jitter for the whole process.
            MaxRetries = _amazonCoreService.GetRetries();
            Jitter = _amazonCoreService.GetJitter();
        }

        /// <summary>
        /// Returns hourly average InSessionLatency for one directory over the seven days before
        /// now, split into gap-free series named "Latency". A null client or a CloudWatch error
        /// ends in an empty list.
        /// </summary>
        public async Task<List<GraphSeries>> DirectoryLatencyMetrics(string account, string region,string dirid,string displayName)
        {
            var errors = new List<SetupError>();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region); 
                // A null client is logged as a warning with the directory id and answered with an
                // empty list instead of an exception.
                if (client == null)
                {
                    _loggingService.CreateLog("DirectoryLatencyMetrics", "Unable to fetch Metrics for " + account + " " + region , dirid, "", "", LoggingSeverity.Warning, "AmazonCloudWatchService", "DirectoryLatencyMetrics");
                    return new List<GraphSeries>();
                }
                
                // DateTime.Now gives local time; seven days of 3600-second buckets is 7 × 24 = 168
                // buckets, so at most 168 datapoints come back for the single DirectoryId
                // dimension.
                var endTime = DateTime.Now;
                var startTime = endTime.AddDays(-7d);
                
                // Three statistics are requested, but only Average is turned into graph points
                // below; Maximum and Minimum are returned by CloudWatch and then dropped.
                var request = new GetMetricStatisticsRequest
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "InSessionLatency",
                    Dimensions = new List<Dimension>
                    {
                        new()
                        {
                            Name = "DirectoryId",
                            Value = dirid
                        }
                    },
                    StartTime = startTime,
                    EndTime = endTime,
                    Period = 3600,
                    Statistics = new List<string> { "Average","Maximum","Minimum" }
                };
                
                var response = await client.GetMetricStatisticsAsync(request);

                var dayPoints = new List<Datapoint>();
                // An absent Datapoints collection is treated as no data, which leads to an empty
                // series list from SegmentByGap.
                if (response.Datapoints != null)
                {
                    dayPoints.AddRange(response.Datapoints);
                }

                // Sorted by timestamp so SegmentByGap and the chart see points in time order; the
                // null-forgiving Timestamp assumes each datapoint carries one, and a missing
                // Average is plotted as 0.
                var points = dayPoints
                    .OrderBy(x => x.Timestamp)
                    .Select(x => new GraphDataPoint
                    {
                        XValue = x.Timestamp!.Value,
                        YValue = x.Average.GetValueOrDefault()
                    })
                    .ToList();

                // With a 60-minute period and multiplier 1.0 the threshold is exactly one hour:
                // readings at 10:00 and 11:00 stay in one series, but a jump from 11:00 to 13:00
                // starts a new one, so the chart shows a break instead of a line across the
                // missing hour.
                var expectedPeriod = TimeSpan.FromMinutes(60);
                return SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: "Latency");
                
            }
            catch (AmazonCloudWatchException e)
            {
                var setupError = new SetupError
                {
                    Test = "CloudWatch API",
                    Error = e.Message
                };
                errors.Add(setupError);
            }

            return new List<GraphSeries>();

        }

        /// <summary>
        /// Same flow as DirectoryLatencyMetrics, for the SessionLaunchTime metric; the resulting
        /// series are named "Launch Time".
        /// </summary>
        public async Task<List<GraphSeries>> DirectoryLaunchTimeMetrics(string account, string region,string dirid,string displayName)
        {
            var errors = new List<SetupError>();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region); 
                if (client == null)
                {
                    _loggingService.CreateLog("DirectoryLaunchTimeMetrics", "Unable to fetch Metrics for " + account + " " + region , dirid, "", "", LoggingSeverity.Warning, "AmazonCloudWatchService", "DirectoryLaunchTimeMetrics");
                    return new List<GraphSeries>();
                }
                
                var endTime = DateTime.Now;
                var startTime = endTime.AddDays(-7d);
                
                var request = new GetMetricStatisticsRequest
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "SessionLaunchTime",
                    Dimensions = new List<Dimension>
                    {
                        new()
                        {
                            Name = "DirectoryId",
                            Value = dirid
                        }
                    },
                    StartTime = startTime,
                    EndTime = endTime,
                    Period = 3600,
                    Statistics = new List<string> { "Average","Maximum","Minimum" }
                };
                
                var response = await client.GetMetricStatisticsAsync(request);

                var dayPoints = new List<Datapoint>();
                if (response.Datapoints != null)
                {
                    dayPoints.AddRange(response.Datapoints);
                }

                var points = dayPoints
                    .OrderBy(x => x.Timestamp)
                    .Select(x => new GraphDataPoint
                    {
                        XValue = x.Timestamp!.Value,
                        YValue = x.Average.GetValueOrDefault()
                    })
                    .ToList();

                // One-hour threshold as in the latency version, so any missing hourly bucket
                // splits the launch-time series.
                var expectedPeriod = TimeSpan.FromMinutes(60);
                return SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: "Launch Time");
                
            }
            catch (AmazonCloudWatchException e)
            {
                var setupError = new SetupError
                {
                    Test = "CloudWatch API",
                    Error = e.Message
                };
                errors.Add(setupError);
            }

            return new List<GraphSeries>();

        }
        
        /// <summary>
        /// Renders a 14-day InSessionLatency chart for a directory as a PNG through
        /// GetMetricWidgetImage and returns it as a data URI, or an empty string when no image
        /// comes back or CloudWatch throws. displayName becomes the chart title.
        /// </summary>
        public async Task<string> DirectoryLatency(string account, string region,string dirid,string displayName)
        {
            var errors = new List<SetupError>();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region); 

                // A metric entry in widget JSON is a flat array: namespace, metric name, then
                // dimension name/value pairs; the outer list holds one such entry per plotted
                // line, here a single line.
                var list1 = new List<object> { "AWS/WorkSpaces", "InSessionLatency", "DirectoryId",dirid};
                var wrap = new List<List<object>>();
                wrap.Add(list1);
                // start "-P14D" is an ISO 8601 duration counted back from now and end "P0D" means
                // now; period 300 plots one point per five minutes across the 14 days.
                var lw = new LatencyWidget2
                {
                    view = "timeSeries",
                    stacked = false,
                    metrics = wrap,
                    period = 300,
                    liveData = true,
                    width = 500,
                    height = 250,
                    start = "-P14D",
                    end = "P0D",
                    title = displayName
                };
                // GetMetricWidgetImage takes the widget definition as a JSON string, not as a
                // typed object, so the anonymous structure is serialized first.
                var metricWidget = JsonConvert.SerializeObject(lw);
                
                var imageWidget = new GetMetricWidgetImageRequest
                {
                    MetricWidget = metricWidget
                };
                
                var response = await client.GetMetricWidgetImageAsync(imageWidget);
                // A null image stream gives an empty string, the same value the failure path
                // returns, so callers cannot tell the two apart.
                if (response.MetricWidgetImage == null)
                {
                    return string.Empty;
                }

                // ToArray on the returned memory stream copies its whole content regardless of the
                // current position before Base64 encoding.
                var imageBase64data =  Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                
                // The data URI prefix lets the string be used directly as an image source in a
                // page.
                return $"data:image/png;base64,{imageBase64data}";

            }
            catch (AmazonCloudWatchException e)
            {
                var setupError = new SetupError
                {
                    Test = "CloudWatch API",
                    Error = e.Message
                };
                errors.Add(setupError);
            }

            return "";

        }
        /// <summary>
        /// Same as DirectoryLatency for SessionLaunchTime, with liveData turned off in the widget
        /// definition.
        /// </summary>
        public async Task<string> DirectoryLaunchTime(string account, string region,string dirid,string displayName)
        {
            var errors = new List<SetupError>();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region); 

                var list1 = new List<object> { "AWS/WorkSpaces", "SessionLaunchTime", "DirectoryId",dirid};
                var wrap = new List<List<object>>{list1};
                var lw = new LatencyWidget2
                {
                    view = "timeSeries",
                    stacked = false,
                    metrics = wrap,
                    period = 300,
                    liveData = false,
                    width = 500,
                    height = 250,
                    start = "-P14D",
                    end = "P0D",
                    title = displayName
                };
                var metricWidget = JsonConvert.SerializeObject(lw);
                
                var imageWidget = new GetMetricWidgetImageRequest
                {
                    MetricWidget = metricWidget
                };
                
                var response = await client.GetMetricWidgetImageAsync(imageWidget);
                if (response.MetricWidgetImage == null)
                {
                    return string.Empty;
                }

                var imageBase64data =  Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                
                return $"data:image/png;base64,{imageBase64data}";

            }
            catch (AmazonCloudWatchException e)
            {
                var setupError = new SetupError
                {
                    Test = "CloudWatch API",
                    Error = e.Message
                };
                errors.Add(setupError);
            }

            return "";

        }
        
        /// <summary>
        /// Counts WorkSpaces by state for one directory over the last five minutes: Sum queries on
        /// UserConnected, Stopped, Available, Unhealthy and SessionDisconnect, batched into one
        /// GetMetricData call. The wsid argument is used as the DirectoryId dimension value. A null
        /// client is logged and returns the fresh CloudMetrics; rate limiting is retried with a
        /// growing random sleep.
        /// </summary>
        public async Task<CloudMetrics> DirectoryMetrics(string account, string region, string wsid)
        {
            var errors = new List<SetupError>();
            var metrics = new CloudMetrics();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);
                
                if (client == null)
                {
                    _loggingService.CreateErrorLog("No CloudWatch metrics for " + account + " " + region,
                        "AmazonCloudeWatchService", "DirectoryMetrics", LoggingSeverity.Error);
                    return metrics;
                }
                
                // One dimension list is shared by all five Metric objects, so each query filters
                // on the same DirectoryId.
                var dimensions = new List<Dimension>
                {
                    new()
                    {
                        Name = "DirectoryId",
                        Value = wsid
                    }
                };

                var userConnectedMetric = new Metric
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "UserConnected",
                    Dimensions = dimensions
                };
                // Period 300 equals the five-minute window set on the request below; the parsing
                // loop reads only the first value of each result.
                var userConnectedMetricStats = new MetricStat
                {
                    Period = 300,
                    Metric = userConnectedMetric,
                    Stat = "Sum"
                };
                
                // GetMetricData requires each query Id to start with a lower-case letter; the
                // parsing loop does not use these Ids, it matches results by Label.
                var MetricDataQuery1 = new MetricDataQuery
                {
                    Id = "connections",
                    ReturnData = true,
                    MetricStat = userConnectedMetricStats
                };
                
                var stoppededinuteMetric = new Metric
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "Stopped",
                    Dimensions = dimensions
                };
                var stoopedMetricStats = new MetricStat
                {
                    Period = 300,
                    Metric = stoppededinuteMetric,
                    Stat = "Sum"
                };
                
                var MetricDataQuery2 = new MetricDataQuery
                {
                    Id = "stopped",
                    ReturnData = true,
                    MetricStat = stoopedMetricStats
                };
                
                var availableMetric = new Metric
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "Available",
                    Dimensions = dimensions
                };
                
                var availableMetricStats = new MetricStat
                {
                    Period = 300,
                    Metric = availableMetric,
                    Stat = "Sum"
                };
                
                var MetricDataQuery3 = new MetricDataQuery
                {
                    Id = "available",
                    ReturnData = true,
                    MetricStat = availableMetricStats
                };
                
                var unhealthyMetric = new Metric
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "Unhealthy",
                    Dimensions = dimensions
                };
                var unhealthyMetricStats = new MetricStat
                {
                    Period = 300,
                    Metric = unhealthyMetric,
                    Stat = "Sum"
                };
                
                var MetricDataQuery4 = new MetricDataQuery
                {
                    Id = "unhealthy",
                    ReturnData = true,
                    MetricStat = unhealthyMetricStats
                };
                
                var disconnectedMetric = new Metric
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "SessionDisconnect",
                    Dimensions = dimensions
                };
                var disconnectedStats = new MetricStat
                {
                    Period = 300,
                    Metric = disconnectedMetric,
                    Stat = "Sum"
                };
                
                var MetricDataQuery5 = new MetricDataQuery
                {
                    Id = "disconnect",
                    ReturnData = true,
                    MetricStat = disconnectedStats
                };
                

                // StartTime and EndTime come from two separate UtcNow reads, so the window is five
                // minutes plus the few ticks between them.
                var request = new GetMetricDataRequest
                {
                    StartTime = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(5)),
                    EndTime = DateTime.UtcNow,
                    MetricDataQueries = new List<MetricDataQuery>
                    {
                        MetricDataQuery1,
                        MetricDataQuery2,
                        MetricDataQuery3,
                        MetricDataQuery4,
                        MetricDataQuery5
                    }
                };
                
                // Retry loop: a success breaks out at once. A "Rate exceeded" message sleeps a
                // random 1 to 3999 ms multiplied by the attempt number and tries again; any other
                // exception is logged and stops the loop.
                var Retries = 1;
                while (Retries < 10)
                {
                    try
                    {
                        var results = await client.GetMetricDataAsync(request);

                        // A response with no result list returns the counts as they stand in the
                        // new CloudMetrics.
                        if (results.MetricDataResults == null)
                        {
                            return metrics;
                        }
                        // Results are matched by Label against the five metric names and added
                        // with +=, so the counts from this single response are what end up in
                        // metrics.
                        foreach (var result in results.MetricDataResults)
                        {
                            if (result.Label == "UserConnected")
                            {
                                if (result.Values != null && result.Values.Any())
                                {
                                    // The double is formatted and parsed back as int, so a whole
                                    // value such as 12 becomes 12; a fractional value makes
                                    // int.Parse throw, which the catch below handles as a
                                    // non-rate-limit error.
                                    metrics.UserConnected += int.Parse(result.Values[0].ToString());
                                }
                            }
                            if (result.Label == "Stopped")
                            {
                                if (result.Values != null && result.Values.Any())
                                {
                                    metrics.Stopped += int.Parse(result.Values[0].ToString());
                                }
                            }

                            if (result.Label == "Available")
                            {
                                if (result.Values != null && result.Values.Any())
                                {
                                    metrics.Available += int.Parse(result.Values[0].ToString());
                                }
                            }

                            if (result.Label == "Unhealthy")
                            {
                                if (result.Values != null && result.Values.Any())
                                {
                                    metrics.Unhealthy += int.Parse(result.Values[0].ToString());
                                }
                            }

                            if (result.Label == "SessionDisconnect")
                            {
                                if (result.Values != null && result.Values.Any())
                                {
                                    metrics.Disconnect += int.Parse(result.Values[0].ToString());
                                }
                            }
                        }

                        break;
                    }
                    catch (Exception a)
                    {
                        if (a.Message.Contains("Rate exceeded"))
                        {
                            // Thread.Sleep blocks the calling thread for the whole delay;
                            // multiplying by Retries raises the ceiling linearly, e.g. attempt 2
                            // waits up to 7998 ms and attempt 9 up to 35991 ms.
                            Thread.Sleep(new Random().Next(1,4000) * Retries);
                            Retries++;
                            // The first three rate-limited attempts retry silently; from Retries 4
                            // onward each one is written to file and logged as critical, and the
                            // loop keeps retrying until Retries reaches 10.
                            if (Retries <= 3)
                            {
                                continue;
                            }
                            _amazonCoreService.WriteToFile("CWS 421 AWS API Rate Exceeded " + Retries.ToString() + " " + DateTime.Now);
                            _loggingService.CreateErrorLog("AWS API Rate Exceeded","AmazonCloudWatchService","DirectoryMetrics",LoggingSeverity.Critical,a);
                        }
                        else
                        {
                            // Any error other than rate limiting, including a parse failure, is
                            // logged and ends the loop with whatever counts were added before the
                            // exception.
                            _amazonCoreService.WriteToFile("CSW 426 AWS API Not accepting requests " + a.Message + " " + DateTime.Now);
                            _loggingService.CreateErrorLog("Issue updating cloud metrics", "AmazonCloudWatchService", "DirectoryMetrics", LoggingSeverity.Critical, a);
                            break;
                        }
                    }
                }

                // Retries only reaches 10 after nine rate-limited attempts in a row; in that case
                // Available is forced to 0.
                if (Retries == 10)
                {
                    metrics.Available = 0;
                }

            }
            catch (AmazonCloudWatchException e)
            {
                var setupError = new SetupError
                {
                    Test = "CloudWatch API",
                    Error = e.Message
                };
                errors.Add(setupError);
            }

            return metrics;
        }
        
        /// <summary>
        /// Reads the stored totals without calling AWS, using the first CloudWatchMetrics row with
        /// no ordering, so it depends on UpdateCloudWatchMetrics keeping a single row. With no row
        /// yet, a new CloudWatchMetric supplies the values. AsNoTracking fits because nothing is
        /// saved.
        /// </summary>
        public async Task<CloudMetrics> DashboardMetrics()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var metrics = await db.CloudWatchMetrics.AsNoTracking().FirstOrDefaultAsync() ?? new CloudWatchMetric();

                return new CloudMetrics
                {
                    Available = metrics.Available,
                    Disconnect  = metrics.Disconnect,
                    Stopped = metrics.Stopped,
                    Unhealthy = metrics.Unhealthy,
                    UserConnected = metrics.UserConnected
                };
            }
        }
        
        /// <summary>
        /// Rebuilds the dashboard totals: loads or creates the CloudWatchMetrics row, zeroes an
        /// existing one, adds each directory's DirectoryMetrics counts in turn and saves once at
        /// the end. Directories are queried one after another, so run time grows with the directory
        /// count and any rate-limit sleeps add up.
        /// </summary>
        public async Task UpdateCloudWatchMetrics()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var metrics = await db.CloudWatchMetrics.FirstOrDefaultAsync();
                // A new row gets a fresh Guid and is added so the single SaveChangesAsync inserts
                // it; an existing row is tracked, so the zeroing and sums below become an update
                // of that row.
                if (metrics == null)
                {
                    metrics = new CloudWatchMetric
                    {
                        Id = Guid.NewGuid()
                    };
                    db.CloudWatchMetrics.Add(metrics);
                }
                else
                {
                    metrics.Available = 0;
                    metrics.Disconnect = 0;
                    metrics.Stopped = 0;
                    metrics.Unhealthy = 0;
                    metrics.UserConnected = 0;
                }

                var directories = await db.Directories.ToListAsync();
                foreach (var dir in directories)
                {
                    // DirectoryMetrics handles rate limits and CloudWatch errors itself and
                    // returns what it collected, so a failing directory usually adds zero or
                    // partial counts instead of stopping the refresh.
                    var dirMetrics = await DirectoryMetrics(dir.AccountId, dir.DirectoryRegion, dir.DirectoryId);
                    
                    metrics.Available += dirMetrics.Available;
                    metrics.Disconnect  += dirMetrics.Disconnect;
                    metrics.Stopped += dirMetrics.Stopped;
                    metrics.Unhealthy += dirMetrics.Unhealthy;
                    metrics.UserConnected += dirMetrics.UserConnected;
                    
                }
                
                // One save after the loop: if anything above throws, none of the new totals are
                // written and the stored row keeps its previous values.
                await db.SaveChangesAsync();
            }
            
            

        }

        /// <summary>
        /// Derives login and disconnect events for one WorkSpace from seven days of five-minute
        /// UserConnected minimums, scanning newest first and recording each change of state.
        /// Returns the events newest first; rate limits are retried with a random sleep, and other
        /// failures end with what was gathered.
        /// </summary>
        public async Task<List<CWConnectionEvent>> LoginMetrics(IAmazonCloudWatch client, string wsid)
        {
            var errors = new List<SetupError>();
            var ConEvents = new List<CWConnectionEvent>();
            try
            {
                var Retries = 1;
                while (Retries < 5)
                {
                    try
                    {
                        var dimensions = new List<Dimension>
                        {
                            new()
                            {
                                Name = "WorkspaceId",
                                Value = wsid
                            }
                        };

                        var userConnectedMetric = new Metric
                        {
                            Namespace = "AWS/WorkSpaces",
                            MetricName = "UserConnected",
                            Dimensions = dimensions
                        };

                        // Minimum per five-minute bucket, so any 0 reported inside a bucket makes
                        // the whole bucket 0.
                        var userConnectedMetricStats = new MetricStat
                        {
                            Period = 300,
                            Metric = userConnectedMetric,
                            Stat = "Minimum"
                        };

                        var MetricDataQuery1 = new MetricDataQuery
                        {
                            Id = "connections",
                            ReturnData = true,
                            MetricStat = userConnectedMetricStats
                        };

                        // TimestampDescending puts the newest bucket at index 0, which the
                        // transition walk below depends on: moving up the index moves back in
                        // time.
                        var request = new GetMetricDataRequest
                        {
                            ScanBy = "TimestampDescending",
                            StartTime = DateTime.UtcNow.Subtract(TimeSpan.FromDays(7)),
                            EndTime = DateTime.UtcNow,
                            MetricDataQueries = new List<MetricDataQuery>
                            {
                                MetricDataQuery1
                            }
                        };

                        var results = await client.GetMetricDataAsync(request);

                        if (results.MetricDataResults == null)
                        {
                            return ConEvents;
                        }

                        if (results.MetricDataResults.Count == 0)
                        {
                            return ConEvents;
                        }

                        // Only the first MetricDataResult is read, which corresponds to the single
                        // "connections" query in the request.
                        var arraylen = results.MetricDataResults.FirstOrDefault().Values.Count;
                        int x = 0;

                        var res = results.MetricDataResults.FirstOrDefault();
                        // The walk starts in the state of the newest bucket, so index 0 never
                        // differs from it and Timestamps[x - 1] is never read at x = 0.
                        var connections = res.Values.Any() ? res.Values[(int)0] : 0;
                        // Example, newest first: values 1,1,0,0,1 at t0..t4. connections starts at
                        // 1; x=2 reads 0, so a Login is stamped at t1 and state becomes 0; x=4
                        // reads 1, so a Disconnect is stamped at t3 and state becomes 1. Each
                        // event takes the newer neighbour's timestamp, the first bucket after the
                        // change.
                        for ( ; arraylen != 0 && x <= arraylen - 1; x++)
                        {
                            if (res.Values[(int)x] != connections)
                            {
                                if (res.Values[(int)x] < 1)
                                {
                                    var conEvents = new CWConnectionEvent
                                    {
                                        EventType = "Login",
                                        EventTime = res.Timestamps[x - 1]
                                    };
                                    ConEvents.Add(conEvents);
                                    connections = 0;
                                }
                                else
                                {
                                    var conEvents = new CWConnectionEvent
                                    {
                                        EventType = "Disconnect",
                                        EventTime = res.Timestamps[x - 1]
                                    };
                                    ConEvents.Add(conEvents);
                                    connections = 1;
                                }
                            }
                        }

                        break;
                    }
                    catch (Exception a)
                    {
                        // A null-reference message ends the loop quietly with the events already
                        // gathered; otherwise rate limits sleep a random 1 to 1999 ms times the
                        // attempt number and retry, logging once the counter passes 3, and any
                        // other error is logged and stops the loop.
                        if (!a.Message.Contains("Object reference not set to an instance of an object"))
                        {
                            if (a.Message.Contains("Rate exceeded"))
                            {
                                Thread.Sleep(new Random().Next(1,2000) * Retries);
                                Retries++;
                                if (Retries <= 3)
                                {
                                    continue;
                                }
                                _amazonCoreService.WriteToFile("AWS API Rate Exceeded " + Retries.ToString() + " " + DateTime.Now);
                                _loggingService.CreateErrorLog("AWS API Rate Exceeded","AmazonCloudWatchService","LoginMetrics",LoggingSeverity.Critical,a);
                            }
                            else
                            {
                                _amazonCoreService.WriteToFile("CWS 547AWS API Not accepting requests " + a.Message + " " + DateTime.Now);
                                _loggingService.CreateErrorLog("API Not accepting requests", "AmazonCloudWatchService", "LoginMetrics", LoggingSeverity.Critical, a);
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                // Events are sorted newest first before returning, independent of the order the
                // walk added them.
                return ConEvents.OrderByDescending(x => x.EventTime).ToList();
            }
            catch (AmazonCloudWatchException e)
            {
                var setupError = new SetupError
                {
                    Test = "CloudWatch API",
                    Error = e.Message
                };
                errors.Add(setupError);
            }

            return ConEvents;
        }
        
        /// <summary>
        /// Overload that builds the client for account and region and delegates to the client
        /// overload; it also logs any exception thrown here, such as a failure inside the client
        /// factory, and returns an empty list.
        /// </summary>
        public async Task<List<CWConnectionEvent>> LoginMetrics(string account, string region, string wsid)
        {
            var ConEvents = new List<CWConnectionEvent>();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region); 
                return await LoginMetrics(client,wsid);
            }
            catch (AmazonCloudWatchException e)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Login Metrics (WSPID: {wsid}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "LoginMetrics",  LoggingSeverity.Critical, e);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Login Metrics (WSPID: {wsid}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "LoginMetrics",  LoggingSeverity.Critical, e);
            }

            return ConEvents;
        }

        /// <summary>
        /// Runs a Logs Insights query for up to 20 events of one WorkSpace over the past seven days
        /// and maps the selected detail fields onto logevent objects. Polling is short: the first
        /// read plus up to ten more 100 ms apart, about one second in total, after which whatever
        /// results exist are mapped. Exceptions are not caught here.
        /// </summary>
        public async Task<List<WorkSpaceLogEvent.logevent>> GetWorkspaceLogEvents(string workspId, string account, string region, string logGroup)
        {
            var connectionEvents = new List<WorkSpaceLogEvent.logevent>();

            var client = await _amazonClientFactory.CreateCloudWatchLogsClient(account, region);

            // The WorkSpace id is inserted into the quoted filter as given; the query's own "limit
            // 20" and the request's Limit of 20 cap the rows at the same count.
            var queryString =   "fields account, detail.workspaceId, detail.actionType, detail.clientIpAddress, detail.loginTime, detail.workspacesClientProductName, detail.clientPlatform, detail.clientVersion" +
                                    $" | filter detail.workspaceId = \"{workspId}\"" +
                                    $" | limit 20";

            // Now is converted to Unix seconds, which is an absolute instant, so the local offset
            // does not shift the seven-day window.
            StartQueryRequest request = new StartQueryRequest()
            {
                Limit = 20,
                StartTime = DateTimeOffset.Now.AddDays(-7).ToUnixTimeSeconds(),
                LogGroupName = logGroup,
                QueryString = queryString,
                EndTime = DateTimeOffset.Now.ToUnixTimeSeconds(),
            };

            var response = await client.StartQueryAsync(request);

            var queryResultsRequest = new GetQueryResultsRequest()
            {
                QueryId = response.QueryId
            };

            var queryResults = await client.GetQueryResultsAsync(queryResultsRequest);
            for (int i = 0; i < 10; i++)
            {
                if (queryResults.Status == Amazon.CloudWatch.StatusCode.Complete)
                {
                    break;
                }

                await Task.Delay(100);

                queryResults = await client.GetQueryResultsAsync(queryResultsRequest);
            }

            // Each result row is a list of field/value pairs; fields not handled in the switch,
            // such as account and detail.workspaceId, are dropped.
            foreach (var queryResult in queryResults.Results)
            {
                var logMsg = new WorkSpaceLogEvent.logevent()
                {
                    detail = new WorkSpaceLogEvent.Detail()
                };

                foreach (var queryResultField in queryResult)
                {
                    switch (queryResultField.Field)
                    {
                        case "detail.clientIpAddress":
                            logMsg.detail.clientIpAddress = queryResultField.Value;
                            break;
                        case "detail.workspacesClientProductName":
                            logMsg.detail.workspacesClientProductName = queryResultField.Value;
                            break;
                        case "detail.loginTime":
                            // DateTime.Parse throws on an unparseable loginTime, and since nothing
                            // here catches it, the whole call fails rather than skipping the row.
                            logMsg.detail.loginTime = DateTime.Parse(queryResultField.Value);
                            break;
                        case "detail.actionType":
                            logMsg.detail.actionType = queryResultField.Value;
                            break;
                        case "detail.clientPlatform":
                            logMsg.detail.clientPlatform = queryResultField.Value;
                            break;
                        case "detail.clientVersion":
                            logMsg.detail.clientVersion = queryResultField.Value;
                            break;
                    }
                }

                connectionEvents.Add(logMsg);
            }

            return connectionEvents;
        }

        /// <summary>
        /// Returns a connection snapshot for a Workspace login from the last [X] days.
        /// Tries the queryDaysArray in order, returns the first row found, or null if none.
        /// </summary>
        public async Task<WorkSpaceLogEvent.logevent?> GetWorkspaceLogSnapshotWithFallback(
            string workspId,
            string account,
            string region,
            string logGroup,
            CancellationToken ct = default)
        {
            // Windows of 7, 14 and 28 days ending now are tried in order, each with a fresh query;
            // a wider window runs only when the narrower one did not complete in time or returned
            // no row.
            var client = await _amazonClientFactory.CreateCloudWatchLogsClient(account, region);

            // Single-row “latest seen” style query.
            var queryString = $@"
                filter detail.workspaceId = ""{workspId}""
                | stats
                    latest(detail.clientIpAddress)              as clientIpAddress,
                    latest(detail.loginTime)                    as loginTime,
                    latest(detail.workspacesClientProductName)  as workspacesClientProductName,
                    latest(detail.clientPlatform)               as clientPlatform,
                    latest(detail.clientVersion)                as clientVersion,
                    latest(detail.actionType)                   as actionType
                ";

            var lookbackDaysArray = new[] { 7, 14, 28 };

            foreach (var lookbackDays in lookbackDaysArray)
            {
                var endUtc = DateTimeOffset.UtcNow;
                var startUtc = endUtc.AddDays(-lookbackDays);

                var request = new StartQueryRequest
                {
                    LogGroupName = logGroup,
                    QueryString = queryString,
                    StartTime = startUtc.ToUnixTimeSeconds(),
                    EndTime = endUtc.ToUnixTimeSeconds(),
                    Limit = 1
                };

                var startResp = await client.StartQueryAsync(request, ct);
                var queryId = startResp.QueryId;

                var resultsReq = new GetQueryResultsRequest { QueryId = queryId };

                // Poll with exponential backoff (bounded attempts)
                const int maxAttempts = 12;
                // Backoff doubles from 200 ms and is capped at 2000: 200, 400, 800, 1600, then
                // 2000 for the rest, so twelve polls wait at most 200+400+800+1600+8×2000 = 19000
                // ms per window.
                var delayMs = 200;

                var results = await client.GetQueryResultsAsync(resultsReq, ct);

                for (var attempt = 0; attempt < maxAttempts && results.Status != QueryStatus.Complete; attempt++)
                {
                    // Cancellation is checked before each wait, and Task.Delay and the SDK calls
                    // also take the token, so a cancelled call ends with an
                    // OperationCanceledException rather than null.
                    ct.ThrowIfCancellationRequested();

                    await Task.Delay(delayMs, ct);
                    delayMs = Math.Min(delayMs * 2, 2_000);

                    results = await client.GetQueryResultsAsync(resultsReq, ct);
                }

                // If query didn't complete in time, treat as "no data" for fallback purposes
                if (results.Status != QueryStatus.Complete)
                    continue;

                // The stats query produces a single row; an empty result means no event in this
                // window, so the next wider window is tried.
                var row = results.Results?.FirstOrDefault();
                if (row is null || row.Count == 0)
                    continue; // try next days

                var logMsg = new WorkSpaceLogEvent.logevent
                {
                    detail = new WorkSpaceLogEvent.Detail()
                };

                // Field names here are the aliases from the stats clause, without the "detail."
                // prefix used by GetWorkspaceLogEvents.
                foreach (var field in row)
                {
                    switch (field.Field)
                    {
                        case "clientIpAddress":
                            logMsg.detail.clientIpAddress = field.Value;
                            break;

                        case "workspacesClientProductName":
                            logMsg.detail.workspacesClientProductName = field.Value;
                            break;

                        case "loginTime":
                            // loginTime isn't guaranteed parseable depending on source field type; be defensive
                            if (!string.IsNullOrWhiteSpace(field.Value) && DateTime.TryParse(field.Value, out var lt))
                                logMsg.detail.loginTime = lt;
                            break;

                        case "actionType":
                            logMsg.detail.actionType = field.Value;
                            break;

                        case "clientPlatform":
                            logMsg.detail.clientPlatform = field.Value;
                            break;

                        case "clientVersion":
                            logMsg.detail.clientVersion = field.Value;
                            break;
                    }
                }

                // The first window with a row wins, so a 7-day hit never triggers the 14- or
                // 28-day queries.
                return logMsg; // first hit wins
            }

            return null; // no data found up to 28 days
        }
        
        //This method is used to aggregate data (e.g., going from 5-minute intervals to hourly or daily)
        private List<GraphDataPoint> AggregateWindows(List<GraphDataPoint> input, int sourcePeriodSeconds,int targetPeriodSeconds, Func<IEnumerable<double?>, double?> aggregator)
        {
            // The target must be a larger whole multiple of the source: 300 to 3600 gives groups
            // of 12 and 300 to 900 gives 3, while 300 to 1000 or 300 to 300 throws
            // ArgumentException.
            if (targetPeriodSeconds <= sourcePeriodSeconds)
                throw new ArgumentException("targetPeriodSeconds must be greater than sourcePeriodSeconds");

            if (targetPeriodSeconds % sourcePeriodSeconds != 0)
                throw new ArgumentException("targetPeriodSeconds must be a multiple of sourcePeriodSeconds");

            var groupSize = targetPeriodSeconds / sourcePeriodSeconds;
            var result = new List<GraphDataPoint>();

            // Groups are cut by position, not by timestamp: every groupSize consecutive points
            // form one bucket even if points are missing, and a short final group is still
            // aggregated. Each bucket is stamped with its first point's XValue.
            for (int i = 0; i < input.Count; i += groupSize)
            {
                var group = input.Skip(i).Take(groupSize).ToList();
                if (group.Count == 0)
                    break;

                // The aggregator receives nullable values and decides how nulls count; e.g. an
                // averaging delegate over 12 five-minute values yields one hourly value.
                var aggregated = aggregator(group.Select(p => p.YValue));

                var startTime = group.First().XValue;

                result.Add(new GraphDataPoint
                {
                    XValue = startTime,
                    YValue = aggregated
                });
            }

            return result;
        }
        
        /// <summary>
        /// Splits a time series into runs, starting a new GraphSeries whenever two neighbouring
        /// points are more than expectedPeriod × gapMultiplier apart. Every run gets the same name,
        /// so a chart draws them as separate lines with a break between. Null or empty input gives
        /// an empty list.
        /// </summary>
        private List<GraphSeries> SegmentByGap(
            List<GraphDataPoint> input,
            TimeSpan expectedPeriod,
            double gapMultiplier = 2.5,   // how many missed periods counts as a gap
            string seriesName = "Latency")
        {
            var all = new List<GraphSeries>();
            if (input == null || input.Count == 0)
                return all;

            // Re-sorts by XValue so the split is correct for any input order; OrderBy is stable,
            // so points with equal timestamps keep their incoming order.
            var ordered = input
                .Select(p => new { Point = p, Ts = p.XValue })
                .OrderBy(x => x.Ts)
                .ToList();

            // The comparison is strictly greater. With the default 2.5 and a five-minute period
            // the threshold is 12.5 minutes, so one missing sample (a 10-minute step) stays joined
            // and two missing (15 minutes) split. Callers here pass 1.0, so an exact five-minute
            // step stays joined and anything longer splits.
            var gapThreshold = TimeSpan.FromTicks((long)(expectedPeriod.Ticks * gapMultiplier));

            GraphSeries current = null;
            DateTime? lastTs = null;

            foreach (var item in ordered)
            {
                if (current == null)
                {
                    current = new GraphSeries { Name = seriesName };
                    all.Add(current);
                }
                else if (lastTs.HasValue && (item.Ts - lastTs.Value) > gapThreshold)
                {
                    // Gap detected - start a new series
                    current = new GraphSeries { Name = seriesName };
                    all.Add(current);
                }

                current.Points.Add(item.Point);
                lastTs = item.Ts;
            }

            return all;
        }
        
        /// <summary>
        /// Fetches one day of five-minute average InSessionLatency for a single WorkSpace, up to
        /// 288 points, split at any missing interval into "Latency" series. Errors are logged and
        /// give an empty list.
        /// </summary>
        public async Task<List<GraphSeries>> GetWorkspaceLatencyAsync(string account, string region, string workspaceId, DateTime date)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);

                // date.Date keeps the Kind of the passed date; the window runs from that midnight
                // to the next one and is sent to CloudWatch as given.
                var dayStartUtc = date.Date;
                var dayEndUtc = dayStartUtc.AddDays(1);

                const int fetchPeriodSeconds = 300;
                var allPoints = new List<Datapoint>();
                
                
                // Setting Unit to Milliseconds means datapoints published under another unit are
                // not returned for this request.
                var request = new GetMetricStatisticsRequest
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "InSessionLatency",
                    Dimensions = new List<Dimension>
                    {
                        new() { Name = "WorkspaceId", Value = workspaceId }
                    },
                    Period = fetchPeriodSeconds,
                    StartTime = dayStartUtc,
                    EndTime = dayEndUtc,
                    Statistics = new List<string> { "Average" },
                    Unit = Amazon.CloudWatch.StandardUnit.Milliseconds
                };

                var response = await client.GetMetricStatisticsAsync(request);
                // The null-conditional Count comparison is false for a null collection, so missing
                // datapoints are simply skipped.
                if (response.Datapoints?.Count > 0)
                    allPoints.AddRange(response.Datapoints);
                

                var points = allPoints
                    .OrderBy(x => x.Timestamp)
                    .Select(x => new GraphDataPoint
                    {
                        XValue = x.Timestamp!.Value,
                        YValue = x.Average.GetValueOrDefault()
                    })
                    .ToList();

                var expectedPeriod = TimeSpan.FromMinutes(5);
                return SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: "Latency");
            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Latency (WSPID: {workspaceId}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLatency", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Latency (WSPID: {workspaceId}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLatency", LoggingSeverity.Critical, ex);
            }

            return new List<GraphSeries>();
        }

        /// <summary>
        /// Same shape as GetWorkspaceLatencyAsync for SessionLaunchTime, filtered to the Seconds
        /// unit and named "Launch Time".
        /// </summary>
        public async Task<List<GraphSeries>> GetWorkspaceLaunchTimeAsync(string account, string region, string workspaceId, DateTime date)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);
                var dayStartUtc = date.Date;
                var dayEndUtc = dayStartUtc.AddDays(1);
                const int fetchPeriodSeconds = 300;
                var allPoints = new List<Datapoint>();
                
                var request = new GetMetricStatisticsRequest
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "SessionLaunchTime",
                    Dimensions = new List<Dimension>
                    {
                        new() { Name = "WorkspaceId", Value = workspaceId }
                    },
                    Period = fetchPeriodSeconds,
                    StartTime = dayStartUtc,
                    EndTime = dayEndUtc,
                    Statistics = new List<string> { "Average" },
                    Unit = Amazon.CloudWatch.StandardUnit.Seconds
                };

                var response = await client.GetMetricStatisticsAsync(request);
                if (response.Datapoints?.Count > 0)
                    allPoints.AddRange(response.Datapoints);
                
                var points = allPoints
                    .OrderBy(x => x.Timestamp)
                    .Select(x => new GraphDataPoint
                    {
                        XValue = x.Timestamp!.Value,
                        YValue = x.Average.GetValueOrDefault()
                    })
                    .ToList();
                
                var expectedPeriod = TimeSpan.FromMinutes(5);
                return SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: "Launch Time");

            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Launch Time (WSPID: {workspaceId}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLaunchTime", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Launch Time (WSPID: {workspaceId}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLaunchTime", LoggingSeverity.Critical, ex);
            }

            return new List<GraphSeries>();
        }

        /// <summary>
        /// One day of TCPRetransmissionRate for a WorkSpace, charted as "Packet Loss"; Maximum is
        /// requested but only Average is plotted, and no Unit filter is set.
        /// </summary>
        public async Task<List<GraphSeries>> GetWorkspacePacketLossAsync(string account, string region, string workspaceId, DateTime date)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);
                
                var dayStartUtc = date.Date;
                var dayEndUtc = dayStartUtc.AddDays(1);
                const int fetchPeriodSeconds = 300;
                
                var request = new GetMetricStatisticsRequest
                {
                    Namespace = "AWS/WorkSpaces",
                    MetricName = "TCPRetransmissionRate",
                    Dimensions = new List<Dimension>
                    {
                        new() { Name = "WorkspaceId", Value = workspaceId }
                    },
                    Period = fetchPeriodSeconds,
                    StartTime = dayStartUtc,
                    EndTime = dayEndUtc,
                    Statistics = new List<string> { "Average", "Maximum" }
                };

                var response = await client.GetMetricStatisticsAsync(request);

                var points = response.Datapoints
                    .OrderBy(x => x.Timestamp)
                    .Select(x => new GraphDataPoint
                    {
                        XValue = x.Timestamp!.Value,
                        YValue = x.Average.GetValueOrDefault()
                    })
                    .ToList();

                var expectedPeriod = TimeSpan.FromMinutes(5);
                return SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: "Packet Loss");

            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Packet Loss (WSPID: {workspaceId}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpacePacketLoss", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Packet Loss (WSPID: {workspaceId}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpacePacketLoss", LoggingSeverity.Critical, ex);
            }

            return new List<GraphSeries>();
        }

      /// <summary>
      /// Fetches eighteen WorkSpaces metrics for one WorkSpace and one day in a single
      /// GetMetricData call, each as five-minute averages, and returns their gap-split series
      /// together. Each series carries its metric name, so callers pick metrics by Name, and a
      /// metric with gaps contributes several series with the same name.
      /// </summary>
      public async Task<List<GraphSeries>> GetWorkspaceMetricsAsync(string account, string region, string workspaceId, System.DateTime date)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);

                var dayStartUtc = date.Date;
                var dayEndUtc = dayStartUtc.AddDays(1);
                int period = 300;

                // List of metrics to fetch
                var metricNames = new[] 
                { 
                    "InSessionLatency", "SessionLaunchTime", "Bandwidth", "BandwidthInbound", "ConnectionAttempt", 
                    "ConnectionFailure", "ConnectionSuccess", "CPUQueueLength", "CPUUsage", "MemoryPageHardFaults", 
                    "MemoryUsage", "RootVolumeDiskIOQueueLength", "RootVolumeDiskUsage", "SessionDisconnect", 
                    "TCPRetransmissionRate", "UserVolumeDiskIOQueueLength", "UserVolumeDiskUsage", "UpTime"
                };

                // Build queries for all metrics
                var queries = metricNames.Select((metricName, index) => new MetricDataQuery
                {
                    Id = $"m{index + 1}",
                    Label = metricName,
                    ReturnData = true,
                    MetricStat = new MetricStat
                    {
                        Period = period,
                        Stat = "Average",
                        Metric = new Metric
                        {
                            Namespace = "AWS/WorkSpaces",
                            MetricName = metricName,
                            Dimensions = new List<Dimension>
                            {
                                new() { Name = "WorkspaceId", Value = workspaceId }
                            }
                        }
                    }
                }).ToList();

                // Fetch data for all metrics
                var request = new GetMetricDataRequest
                {
                    StartTime = dayStartUtc,
                    EndTime = dayEndUtc,
                    MetricDataQueries = queries
                };

                // Ids run m1..m18 and Label is set to the metric name, so each result's Label
                // identifies its metric whatever order the results come back in.
                var response = await client.GetMetricDataAsync(request);

                // Define max gap threshold
                var expectedPeriod = TimeSpan.FromMinutes(5);

                // Process results for all metrics
                var allSeries = new List<GraphSeries>();
                foreach (var result in response.MetricDataResults)
                {
                    // Points are already ordered by MetricDataResult, but we'll order them anyway
                    var points = result.Timestamps
                        .Select((timestamp, index) => 
                        {
                            // Values and Timestamps are parallel lists, so the same index pairs a
                            // value with its time.
                            var value = result.Values[index];
                            
                            // Convert UpTime from seconds to minutes
                            if (result.Label == "UpTime")
                            {
                                // UpTime arrives in seconds and is charted in minutes, e.g. 7200
                                // becomes 120.
                                value = value / 60.0;
                            }
                            
                            return new GraphDataPoint
                            {
                                XValue = timestamp,
                                YValue = value
                            };
                        })
                        .OrderBy(x => x.XValue)
                        .ToList();
                    
                    // Each metric is split on its own, so a gap in one metric does not break the
                    // series of the others.
                    var segments = SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: result.Label);
                    
                    // Add all segments from all metrics
                    allSeries.AddRange(segments);
                }

                return allSeries;
            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch WorkSpace metrics (WSPID: {workspaceId}, Account: {account}, Region: {region})", 
                    "AmazonCloudWatchService", "WorkSpaceMetrics", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch WorkSpace metrics (WSPID: {workspaceId}, Account: {account}, Region: {region})", 
                    "AmazonCloudWatchService", "WorkSpaceMetrics", LoggingSeverity.Critical, ex);
            }

            return new List<GraphSeries>();
        }
      
      /// <summary>
      /// The session metrics that the AppStream session graphs page charts, read from
      /// AWS/AppStream for one streaming session. A datapoint must carry all three dimensions,
      /// FleetName, InstanceId and SessionId, to match.
      /// </summary>
      public async Task<List<GraphSeries>> GetSessionMetricsAsync(string account, string region, string fleetName, string instanceId, string sessionId, System.DateTime date)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);

                // The day runs from date.Date to the next midnight; at a 300-second period a full
                // day allows up to 288 points per metric.
                var dayStartUtc = date.Date;
                var dayEndUtc = dayStartUtc.AddDays(1);
                int period = 300;

                // List of metrics to fetch
                var metricNames = new[] 
                { 
                    "InSessionLatency", "UDPPacketLossRate", "ConnectionDuration", "FramesPerSecond", "Bandwidth", 
                    "BandwidthInbound", "CPUQueueLength", "CpuUtilizationInstance", "MemoryPageHardFaults", 
                    "MemoryUtilizationInstance", "DiskUtilizationInstance", "DiskIoQueueLength", "DiskReadOperations", 
                    "DiskWriteOperations"
                };

                // Build queries for all metrics
                var queries = metricNames.Select((metricName, index) => new MetricDataQuery
                {
                    Id = $"m{index + 1}",
                    Label = metricName,
                    ReturnData = true,
                    MetricStat = new MetricStat
                    {
                        Period = period,
                        Stat = "Average",
                        Metric = new Metric
                        {
                            Namespace = "AWS/AppStream",
                            MetricName = metricName,
                            Dimensions = new List<Dimension>
                            {
                                new() { Name = "FleetName", Value = fleetName },
                                new() { Name = "InstanceId", Value = instanceId },
                                new() { Name = "SessionId", Value = sessionId },
                            }
                        }
                    }
                }).ToList();

                // Fetch data for all metrics
                var request = new GetMetricDataRequest
                {
                    StartTime = dayStartUtc,
                    EndTime = dayEndUtc,
                    MetricDataQueries = queries
                };

                // Ids m1..m14 with Label set to the AppStream metric name, so each result's Label
                // names its series in the returned list.
                var response = await client.GetMetricDataAsync(request);

                // Define max gap threshold
                var expectedPeriod = TimeSpan.FromMinutes(5);

                // Process results for all metrics
                var allSeries = new List<GraphSeries>();
                foreach (var result in response.MetricDataResults)
                {
                    // Points are already ordered by MetricDataResult, but we'll order them anyway
                    var points = result.Timestamps
                        .Select((timestamp, index) => 
                        {
                            var value = result.Values[index];
                            
                            // Convert UpTime from seconds to minutes
                            if (result.Label == "UpTime")
                            {
                                value = value / 60.0;
                            }
                            
                            return new GraphDataPoint
                            {
                                XValue = timestamp,
                                YValue = value
                            };
                        })
                        .OrderBy(x => x.XValue)
                        .ToList();
                    
                    var segments = SegmentByGap(points, expectedPeriod, gapMultiplier: 1.0, seriesName: result.Label);
                    
                    // Add all segments from all metrics
                    allSeries.AddRange(segments);
                }

                return allSeries;
            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Session metrics (Session: {sessionId}, Account: {account}, Region: {region})", 
                    "AmazonCloudWatchService", "WorkSpaceMetrics", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch WorkSpace metrics (Session: {sessionId}, Account: {account}, Region: {region})", 
                    "AmazonCloudWatchService", "WorkSpaceMetrics", LoggingSeverity.Critical, ex);
            }

            return new List<GraphSeries>();
        }
      
      /// <summary>
      /// Renders a 14-day InSessionLatency line chart for one WorkSpace as a PNG data URI; unlike
      /// the directory version it uses LatencyWidget with string metric entries, a 750-pixel width,
      /// no end time and an empty title. Failures are logged and return an empty string.
      /// </summary>
      public async Task<string> WorkSpaceLatency(string account, string region, string wsid)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);

                var list1 = new List<string> { "AWS/WorkSpaces", "InSessionLatency", "WorkspaceId", wsid };
                var wrap = new List<List<string>>();
                wrap.Add(list1);
                var lw = new LatencyWidget
                {
                    view = "timeSeries",
                    stacked = false,
                    metrics = wrap,
                    period = 300,
                    liveData = true,
                    width = 750,
                    height = 250,
                    start = "-P14D",
                    title = ""
                };
                var metricWidget = JsonConvert.SerializeObject(lw);

                var imageWidget = new GetMetricWidgetImageRequest
                {
                    MetricWidget = metricWidget
                };

                var response = await client.GetMetricWidgetImageAsync(imageWidget);
                if (response.MetricWidgetImage == null)
                {
                    return string.Empty;
                }

                var imageBase64data = Convert.ToBase64String(response.MetricWidgetImage.ToArray());

                return $"data:image/png;base64,{imageBase64data}";

            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Latency (WSPID: {wsid}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLatency", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Latency (WSPID: {wsid}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLatency", LoggingSeverity.Critical, ex);
            }

            return "";

        }
        /// <summary>
        /// Renders SessionLaunchTime as a singleValue widget; setPeriodToTimeRange makes the single
        /// number cover the whole 14-day range rather than the last five-minute period, and
        /// singleValueFullPrecision false lets CloudWatch round it for display.
        /// </summary>
        public async Task<string> WorkSpaceLaunchTime(string account, string region,string wsid)
        {
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);


                var list1 = new List<string> { "AWS/WorkSpaces", "SessionLaunchTime", "WorkspaceId", wsid };
                var wrap = new List<List<string>> { list1 };
                var lw = new LaunchWidget
                {
                    view = "singleValue",
                    stacked = false,
                    metrics = wrap,
                    period = 300,
                    singleValueFullPrecision = false,
                    setPeriodToTimeRange = true,
                    liveData = true,
                    width = 750,
                    height = 250,
                    start = "-P14D",
                    title = ""
                };
                var metricWidget = JsonConvert.SerializeObject(lw);
                
                var imageWidget = new GetMetricWidgetImageRequest
                {
                    MetricWidget = metricWidget
                };
                
                var response = await client.GetMetricWidgetImageAsync(imageWidget);
                if (response.MetricWidgetImage == null)
                {
                    return string.Empty;
                }

                var imageBase64data =  Convert.ToBase64String(response.MetricWidgetImage.ToArray());
                
                return $"data:image/png;base64,{imageBase64data}";

            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Launch Time (WSPID: {wsid}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLaunchTime", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch Launch Time (WSPID: {wsid}, Account: {account}, Region: {region})", "AmazonCloudWatchService", "WorkSpaceLaunchTime", LoggingSeverity.Critical, ex);
            }

            return "";

        }
        
        /// <summary>
        /// Summarises which WorkSpaces client versions appear in one log group over the last 30
        /// days: one row per account, platform, product and version with the number of WorkSpaces
        /// whose latest event shows that combination, largest count first. Errors, including a
        /// failed or timed-out query, are logged and return the rows built so far.
        /// </summary>
        public async Task<List<Models.Dto.WorkspaceClientVersionSummaryDto>> GetWorkspaceClientVersions(string account, string region, string logGroup)
        {
            var rows = new List<Models.Dto.WorkspaceClientVersionSummaryDto>();
            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchLogsClient(account, region); 

                // Two-stage stats: the first reduces events to each WorkSpace's most recent
                // platform, version and product, so an upgraded WorkSpace counts only under its
                // newest version; the second counts WorkSpaces per combination. Two WorkSpaces,
                // one seen on 1.0 then 2.0 and one only on 2.0, give a single 2.0 row with
                // workspaceCount 2.
                const string queryString = """
                                    fields 
                                      @timestamp,
                                      account,
                                      detail.workspaceId,
                                      detail.clientPlatform,
                                      detail.clientVersion,
                                      detail.workspacesClientProductName
                                    | filter ispresent(detail.workspaceId)
                                    | stats 
                                        latest(@timestamp)                         as lastSeen,
                                        latest(detail.clientPlatform)              as clientPlatform,
                                        latest(detail.clientVersion)               as clientVersion,
                                        latest(detail.workspacesClientProductName) as clientProduct
                                      by account, detail.workspaceId
                                    | stats
                                        count(*) as workspaceCount
                                      by
                                        account,
                                        clientPlatform,
                                        clientProduct,
                                        clientVersion
                                    | sort workspaceCount desc
                                    """;

                var startTime = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds();
                var endTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                var request = new StartQueryRequest
                {
                    LogGroupName = logGroup,
                    StartTime = startTime,
                    EndTime = endTime,
                    QueryString = queryString,
                    Limit = 10000
                };

                // WaitForQueryResultsAsync throws on a failed, cancelled or timed-out query; the
                // catch below logs that and returns the rows gathered so far, which is none at
                // that point.
                var response = await client.StartQueryAsync(request);
                var queryId = response.QueryId;

                // wait
                var results = await WaitForQueryResultsAsync(client, queryId);

                // Each row is a list of field/value pairs; GetValue returns null for a missing
                // field and GetInt turns a missing or non-numeric count into 0.
                foreach (var result in results.Results)
                {
                    string GetValue(string field) =>
                        result.FirstOrDefault(r => r.Field == field)?.Value;

                    int GetInt(string value)
                    {
                        return int.TryParse(value, out var n) ? n : 0;
                    }

                    // Account comes from the method argument, not from the account column the
                    // query groups by.
                    var row = new Models.Dto.WorkspaceClientVersionSummaryDto
                    {
                        Account = account,                   
                        Platform = GetValue("clientPlatform"),
                        ClientProduct = GetValue("clientProduct"),
                        ClientVersion = GetValue("clientVersion"),
                        WorkspaceCount = GetInt(GetValue("workspaceCount"))
                    };

                    rows.Add(row);
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonCloudWatchService", "GetWorkspaceClientVersions", LoggingSeverity.Critical, e);
            }

            return rows;
        }

        /// <summary>
        /// Lists WorkSpaces whose most recent event in the last 30 days matches the given product,
        /// platform and version exactly, ignoring case, newest first, with computer and user names
        /// added from the database.
        /// </summary>
        public async Task<List<Models.Dto.WorkspaceClientDetailRow>> GetClientDetailsForVersionAsync(
            string account,
            string region,
            string logGroup,
            string clientProduct,
            string platform,
            string clientVersion)
        {
            var rows = new List<Models.Dto.WorkspaceClientDetailRow>();

            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchLogsClient(account, region);
                
                // Each filter value is trimmed and regex-escaped, so the dot in 1.2 matches only a
                // literal dot; the query then anchors it with ^ and $ and makes it
                // case-insensitive with (?i). A blank value becomes an empty pattern, which
                // matches only an empty field value.
                var platformRegex  = ForInsightsRegex(platform);
                var productRegex   = ForInsightsRegex(clientProduct);
                var versionRegex   = ForInsightsRegex(clientVersion);
                
                
                // Filtering comes after stats, so it tests each WorkSpace's latest values; a
                // WorkSpace that has since moved to another version is not listed under the old
                // one.
                var queryString = $@"
                            fields 
                              @timestamp,
                              detail.workspaceId,
                              detail.loginTime,
                              detail.clientPlatform,
                              detail.clientVersion,
                              detail.workspacesClientProductName
                            | filter ispresent(detail.workspaceId)
                            | stats 
                                latest(@timestamp)                         as lastSeen,
                                latest(detail.loginTime)                   as lastLoginTime,
                                latest(detail.clientPlatform)              as clientPlatform,
                                latest(detail.clientVersion)               as clientVersion,
                                latest(detail.workspacesClientProductName) as clientProduct
                              by detail.workspaceId
                            | filter clientPlatform =~ /^(?i){platformRegex}$/
                                and clientProduct  =~ /^(?i){productRegex}$/
                                and clientVersion  =~ /^(?i){versionRegex}$/
                            | sort lastSeen desc
                            ";

                var startTime = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds();
                var endTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                var request = new StartQueryRequest
                {
                    LogGroupName = logGroup,
                    StartTime = startTime,
                    EndTime = endTime,
                    QueryString = queryString,
                    Limit = 10000
                };

                var response = await client.StartQueryAsync(request);
                var queryId = response.QueryId;

                var results = await WaitForQueryResultsAsync(client, queryId);

                foreach (var result in results.Results)
                {
                    string GetValue(string field) =>
                        result.FirstOrDefault(r => r.Field == field)?.Value;

                    DateTime? ParseDate(string value)
                    {
                        return DateTime.TryParse(value, out var dt) ? dt : null;
                    }

                    DateTime? ParseEpochMillis(string value)
                    {
                        // lastSeen is read as epoch milliseconds and converted to UTC, giving null
                        // when it is not a whole number; lastLoginTime is parsed as a date string
                        // with DateTime.TryParse, also null on failure.
                        return long.TryParse(value, out var ms)
                            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
                            : null;
                    }

                    var row = new Models.Dto.WorkspaceClientDetailRow
                    {
                        WorkspaceId = GetValue("detail.workspaceId"),
                        ClientProduct = GetValue("clientProduct"),
                        Platform = GetValue("clientPlatform"),
                        ClientVersion = GetValue("clientVersion"),
                        LastSeen = ParseEpochMillis(GetValue("lastSeen")),
                        LastLoginTime = ParseDate(GetValue("lastLoginTime"))
                    };

                    rows.Add(row);
                }
                
                // Enrichment runs after every row is built; if it throws, the catch below still
                // returns the rows, only without names.
                await EnrichWithWorkspaceMetadata(rows);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message, "AmazonCloudWatchService", "GetClientDetailsForVersionAsync",
                    LoggingSeverity.Critical, e);
            }

            return rows;
        }

        /// <summary>
        /// Same query as GetClientDetailsForVersionAsync without the platform, product and version
        /// filter: every WorkSpace seen in the last 30 days, newest first, enriched with names from
        /// the database.
        /// </summary>
        public async Task<List<Models.Dto.WorkspaceClientDetailRow>> GetClientDetailsForAllAsync(
            string account,
            string region,
            string logGroup
        )
        {
            var rows = new List<Models.Dto.WorkspaceClientDetailRow>();

            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchLogsClient(account, region);
                
                // No filters applied
                const string queryString = """
                                           fields 
                                             @timestamp,
                                             detail.workspaceId,
                                             detail.loginTime,
                                             detail.clientPlatform,
                                             detail.clientVersion,
                                             detail.workspacesClientProductName
                                           | filter ispresent(detail.workspaceId)
                                           | stats 
                                               latest(@timestamp)                         as lastSeen,
                                               latest(detail.loginTime)                   as lastLoginTime,
                                               latest(detail.clientPlatform)              as clientPlatform,
                                               latest(detail.clientVersion)               as clientVersion,
                                               latest(detail.workspacesClientProductName) as clientProduct
                                             by detail.workspaceId
                                           | sort lastSeen desc
                                           """;

                var startTime = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds();
                var endTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                // Limit 10000 is the largest row count Logs Insights returns for one query; with
                // the sort, any rows past that limit are the least recently seen WorkSpaces.
                var request = new StartQueryRequest
                {
                    LogGroupName = logGroup,
                    StartTime = startTime,
                    EndTime = endTime,
                    QueryString = queryString,
                    Limit = 10000
                };

                var response = await client.StartQueryAsync(request);
                var queryId = response.QueryId;

                var results = await WaitForQueryResultsAsync(client, queryId);

                foreach (var result in results.Results)
                {
                    string GetValue(string field) =>
                        result.FirstOrDefault(r => r.Field == field)?.Value;

                    DateTime? ParseDate(string value)
                        => DateTime.TryParse(value, out var dt) ? dt : null;

                    DateTime? ParseEpochMillis(string value)
                        => long.TryParse(value, out var ms)
                            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
                            : null;

                    var row = new Models.Dto.WorkspaceClientDetailRow
                    {
                        WorkspaceId = GetValue("detail.workspaceId"),
                        ClientProduct = GetValue("clientProduct"),
                        Platform = GetValue("clientPlatform"),
                        ClientVersion = GetValue("clientVersion"),
                        LastSeen = ParseEpochMillis(GetValue("lastSeen")),    // epoch as string
                        LastLoginTime = ParseDate(GetValue("lastLoginTime"))
                    };

                    rows.Add(row);
                }
                
                await EnrichWithWorkspaceMetadata(rows);
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(e.Message,"AmazonCloudWatchService","GetClientDetailsForVersionAsync",LoggingSeverity.Critical,e);
            }

            return rows;
        }

        /// <summary>
        /// Returns "" for null or blank input; otherwise Regex.Escape backslash-escapes regex
        /// metacharacters and white space, e.g. "1.2 (beta)" becomes "1\.2\ \(beta\)".
        /// </summary>
        private static string ForInsightsRegex(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }
            
            return Regex.Escape(s.Trim());
        }
        
        /// <summary>
        /// Copies ComputerName and Username from DirectoryWorkspaces onto each row with a matching
        /// WorkspaceId, using one query for all distinct non-blank ids. Rows without a match keep
        /// those properties unset.
        /// </summary>
        private async Task EnrichWithWorkspaceMetadata(List<Models.Dto.WorkspaceClientDetailRow> rows)
        {
            // An empty list returns before any database context is opened.
            if (!rows.Any())
                return;

            var workspaceIds = rows
                .Select(r => r.WorkspaceId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();

            await using var db = _contextFactory.CreateDbContext();

            // Contains on the in-memory id list is translated into an SQL IN filter.
            // ToDictionaryAsync throws if the table holds the same WorkSpId twice, and the
            // callers' catch then returns their rows without names.
            var lookup = await db.DirectoryWorkspaces
                .Where(x => workspaceIds.Contains(x.WorkSpId))
                .Select(x => new
                {
                    x.WorkSpId,
                    x.ComputerName,
                    x.Username
                })
                .ToDictionaryAsync(x => x.WorkSpId);

            foreach (var row in rows)
            {
                // The dictionary uses the default string comparer, so ids must match exactly,
                // including case.
                if (row.WorkspaceId != null && lookup.TryGetValue(row.WorkspaceId, out var meta))
                {
                    row.ComputerName = meta.ComputerName;
                    row.UserName = meta.Username;
                }
            }
        }

        /// <summary>
        /// Polls GetQueryResults every pollIntervalSeconds until the status is Complete; Failed or
        /// Cancelled throw at once, and any other status keeps polling until more than
        /// timeoutSeconds have passed, then TimeoutException. With the defaults that is roughly 30
        /// polls, 2 seconds apart.
        /// </summary>
        private async Task<GetQueryResultsResponse> WaitForQueryResultsAsync(IAmazonCloudWatchLogs client, string queryId, int pollIntervalSeconds = 2, int timeoutSeconds = 60)
        {
            var startTime = DateTime.UtcNow;

            while (true)
            {
                var resultsResponse = await client.GetQueryResultsAsync(new GetQueryResultsRequest
                {
                    QueryId = queryId
                });

                if (resultsResponse.Status == QueryStatus.Complete)
                {
                    return resultsResponse;
                }

                if (resultsResponse.Status == QueryStatus.Failed
                    || resultsResponse.Status == QueryStatus.Cancelled)
                {
                    // The base Exception carries the status in its message, so the callers'
                    // general catch logs which terminal status ended the query.
                    throw new Exception($"CloudWatch query failed with status: {resultsResponse.Status}");
                }

                // timeout guard
                if ((DateTime.UtcNow - startTime).TotalSeconds > timeoutSeconds)
                {
                    throw new TimeoutException("Timed out waiting for CloudWatch Logs Insights query to complete.");
                }

                // Task.Delay waits without blocking the thread, unlike the Thread.Sleep retries in
                // DirectoryMetrics and LoginMetrics.
                await Task.Delay(TimeSpan.FromSeconds(pollIntervalSeconds));
            }
        }
        
        /// <summary>
        /// Stores a latency snapshot for every WorkSpace recorded in the database: for each account
        /// and region pair it looks up WorkSpace ids, fetches their latest average InSessionLatency
        /// over the configured interval, copies ComputerName into each snapshot's InstanceId and
        /// saves. Returns the number of rows written; nothing runs unless CustomSettings has a
        /// positive LatencyFetchIntervalMinutes.
        /// </summary>
        public async Task<int> GetLatencyForAll()
        {
            int snapshotsSaved = 0;

            try
            {
                await using var db = _contextFactory.CreateDbContext();

                var accounts = await db.AWSAccounts.AsNoTracking().ToListAsync();
                var regions  = await db.Regions.AsNoTracking().ToListAsync();

                var settings = await db.CustomSettings.AsNoTracking().FirstOrDefaultAsync();
                
                if (settings != null && settings.LatencyFetchIntervalMinutes.HasValue &&
                    settings.LatencyFetchIntervalMinutes.Value > 0)
                {
                    // Every account is paired with every region, so 3 accounts and 4 regions mean
                    // 12 workspace lookups; pairs with no WorkSpaces are skipped before any AWS
                    // call.
                    foreach (var account in accounts)
                    {
                        foreach (var region in regions)
                        {
                            var workspaceIds = await db.DirectoryWorkspaces
                                .AsNoTracking()
                                .Where(dw =>
                                    dw.Account == account.AccountId &&
                                    dw.Region  == region.SystemName)
                                .Select(dw => dw.WorkSpId)
                                .Distinct()
                                .ToListAsync();

                            if (workspaceIds == null || workspaceIds.Count == 0)
                                continue;


                            // The interval is both the lookback and the metric period, so e.g. 15
                            // minutes asks for 900-second averages over the last 15 minutes for
                            // each WorkSpace.
                            var snapshot = await GetLatencySnapshotForAccountRegionAsync(
                                account.AccountId,
                                region.SystemName,
                                workspaceIds,
                                settings.LatencyFetchIntervalMinutes.Value);

                            var uniqueSnapshot =  snapshot.Select(l => l.WorkspaceId).Distinct().ToList(); 
                            
                            // Only ids that produced a snapshot are looked up. ToDictionaryAsync
                            // throws if two DirectoryWorkspaces rows share a WorkSpId, and the
                            // outer catch then ends the whole run.
                            var dirWSPIds = await db.DirectoryWorkspaces.AsNoTracking()
                                                                  .Where(dw => uniqueSnapshot.Contains(dw.WorkSpId))
                                                                  .Select(dw => new {dw.WorkSpId, dw.ComputerName})
                                                                  .ToDictionaryAsync(dw => dw.WorkSpId, dw => dw.ComputerName);

                            foreach (var snap in snapshot)
                            {
                                // Snapshots whose WorkspaceId has no DirectoryWorkspaces row keep
                                // InstanceId unset.
                                if (dirWSPIds.TryGetValue(snap.WorkspaceId, out var InstanceId))
                                {
                                    snap.InstanceId = InstanceId;
                                }
                            }
                            
                            db.WorkspaceLatencys.AddRange(snapshot);

                            // Saving per pair means earlier pairs stay stored if a later one
                            // throws; the catch then returns the count written so far.
                            snapshotsSaved += await db.SaveChangesAsync();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _loggingService.CreateErrorLog(
                    "Error fetching CloudWatch latency for all workspaces",
                    "AmazonCloudWatchService",
                    "GetLatencyForAll",
                    LoggingSeverity.Critical,
                    e);
            }

            return snapshotsSaved;
        }

        /// <summary>
        /// Returns the most recent average InSessionLatency per WorkSpace over the last
        /// lookbackMinutes, one entry for each id that has data; ids without data are left out. A
        /// non-positive lookback throws before the try, so that case is not logged.
        /// </summary>
        public async Task<List<WorkspaceLatency>> GetLatencySnapshotForAccountRegionAsync(
            string account,
            string region,
            IEnumerable<string> workspaceIds,
            int lookbackMinutes,
            CancellationToken ct = default)
        {
            if (lookbackMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(lookbackMinutes));

            // Ids are trimmed, blanks dropped and duplicates removed ignoring case, keeping the
            // first spelling: " AbC" and "abc" become one query for "AbC".
            var ids = workspaceIds
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (ids.Count == 0) return new List<WorkspaceLatency>();

            try
            {
                var client = await _amazonClientFactory.CreateCloudWatchClient(account, region);
                // A null client gives an empty list without logging anything.
                if (client == null) return new List<WorkspaceLatency>();

                var endUtc = DateTime.UtcNow;
                var startUtc = endUtc.AddMinutes(-lookbackMinutes);
                // The period is the whole lookback in seconds, e.g. 15 minutes gives 900; the
                // 60-second floor only matters below one minute.
                var periodSeconds = Math.Max(60, lookbackMinutes * 60);

                var results = new List<WorkspaceLatency>(ids.Count);

                // GetMetricData accepts at most 500 queries per request, hence chunks of 500; 1201
                // ids make three calls of 500, 500 and 201 queries.
                foreach (var chunk in Chunk(ids, 500))
                {
                    var queries = chunk.Select((wsId, i) => new MetricDataQuery
                    {
                        Id = $"m{i}",
                        MetricStat = new MetricStat
                        {
                            Metric = new Metric
                            {
                                Namespace = "AWS/WorkSpaces",
                                MetricName = "InSessionLatency",
                                Dimensions = new List<Dimension>
                                {
                                    new() { Name = "WorkspaceId", Value = wsId }
                                }
                            },
                            Period = periodSeconds,
                            Stat = "Average",
                            Unit = Amazon.CloudWatch.StandardUnit.Milliseconds
                        },
                        ReturnData = true
                    }).ToList();

                    var resp = await client.GetMetricDataAsync(new GetMetricDataRequest
                    {
                        StartTime = startUtc,
                        EndTime = endUtc,
                        MetricDataQueries = queries,
                        ScanBy = ScanBy.TimestampDescending
                    }, ct);

                    // Ids restart at m0 in every chunk and are unique within it, so looking a
                    // result up by "m" plus the index maps it back to chunk[i] regardless of
                    // result order.
                    var byId = resp.MetricDataResults.ToDictionary(r => r.Id, r => r);

                    for (int i = 0; i < chunk.Count; i++)
                    {
                        var workspaceId = chunk[i];
                        var key = $"m{i}";

                        if (!byId.TryGetValue(key, out var r))
                            continue;

                        if (r.Timestamps == null || r.Timestamps.Count == 0)
                            continue;

                        if (r.Values == null || r.Values.Count == 0)
                            continue;

                        // With TimestampDescending, index 0 is the newest bucket, so the snapshot
                        // records the latest average and its timestamp.
                        results.Add(new WorkspaceLatency
                        {
                            WorkspaceId = workspaceId,
                            TimestampUtc = r.Timestamps[0],
                            AverageLatencyMs = r.Values[0]
                        });
                    }
                }

                return results;
            }
            catch (AmazonCloudWatchException ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch latency snapshot (Account: {account}, Region: {region}, LookbackMinutes: {lookbackMinutes})", "AmazonCloudWatchService", "WorkSpaceLatencySnapshot", LoggingSeverity.Critical, ex);
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"Error fetching CloudWatch latency snapshot (Account: {account}, Region: {region}, LookbackMinutes: {lookbackMinutes})", "AmazonCloudWatchService", "WorkSpaceLatencySnapshot", LoggingSeverity.Critical, ex);
            }

            return new List<WorkspaceLatency>();
        }

        /// <summary>
        /// Fetches eleven WorkSpaces metrics for request.WorkspaceId over request.LookbackPeriod
        /// ending now, at request.MetricPeriod, and returns one series per metric name, keyed
        /// ignoring case. NextToken is followed until CloudWatch has no more pages. Exceptions are
        /// not caught here.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, MetricSeries>> GetMetricsAsync(
            WorkSpaceAdvisorRequest request,
            string account,
            string region,
            CancellationToken cancellationToken = default)
        {
            var end = DateTimeOffset.UtcNow;
            var start = end.Subtract(request.LookbackPeriod);

            // The TimeSpan is cut to whole seconds, e.g. one hour gives 3600; CloudWatch expects
            // 60 or a multiple of 60 for standard-resolution metrics.
            var periodSeconds = (int)request.MetricPeriod.TotalSeconds;

            var metricNames = new[]
            {
                "CPUUsage",
                "MemoryUsage",
                "RootVolumeDiskUsage",
                "UserVolumeDiskUsage",
                "InSessionLatency",
                "UDPPacketLossRate",
                "ConnectionFailure",
                "SessionDisconnect",
                "Available",
                "Unhealthy",
                "UserConnected"
            };

            // The statistic per metric comes from GetStatistic, and Label carries the metric name,
            // which becomes the key in the result map.
            var queries = metricNames
                .Select((metricName, index) => new MetricDataQuery
                {
                    Id = $"m{index}",
                    Label = metricName,
                    ReturnData = true,
                    MetricStat = new MetricStat
                    {
                        Metric = new Metric
                        {
                            Namespace = "AWS/WorkSpaces",
                            MetricName = metricName,
                            Dimensions = new List<Dimension>
                            {
                                new()
                                {
                                    Name = "WorkspaceId",
                                    Value = request.WorkspaceId
                                }
                            }
                        },
                        Period = periodSeconds,
                        Stat = GetStatistic(metricName)
                    }
                })
                .ToList();

            var result = new Dictionary<string, MetricSeries>(StringComparer.OrdinalIgnoreCase);

            string? nextToken = null;

            var cloudWatchClient = await _amazonClientFactory.CreateCloudWatchClient(account, region);
            do
            {
                // The same queries are sent again with each NextToken, as GetMetricData paging
                // requires.
                var response = await cloudWatchClient.GetMetricDataAsync(
                    new GetMetricDataRequest
                    {
                        StartTime = start.UtcDateTime,
                        EndTime = end.UtcDateTime,
                        ScanBy = ScanBy.TimestampAscending,
                        MetricDataQueries = queries,
                        NextToken = nextToken
                    },
                    cancellationToken);
                
                // A later page can return the same label again; TryGetValue reuses the existing
                // series so those points are appended rather than replacing earlier ones, and
                // TimestampAscending keeps them in time order.
                foreach (var data in response.MetricDataResults)
                {
                    var metricName = data.Label;

                    if (!result.TryGetValue(metricName, out var series))
                    {
                        series = new MetricSeries
                        {
                            MetricName = metricName,
                            Unit = GetUnit(metricName)
                        };

                        result[metricName] = series;
                    }

                    // Timestamps and Values are parallel lists, so the same index pairs each value
                    // with its time.
                    for (var i = 0; i < data.Timestamps.Count; i++)
                    {
                        series.Points.Add(new MetricPoint
                        {
                            TimestampUtc = data.Timestamps[i],
                            Value = data.Values[i]
                        });
                    }
                }

                // A null, empty or blank NextToken ends the paging loop.
                nextToken = response.NextToken;

            }
            while (!string.IsNullOrWhiteSpace(nextToken));

            return result;
        }
        
        /// <summary>
        /// Event counts are summed per period, state counts take the peak within the period, and
        /// everything else is averaged; e.g. two SessionDisconnect events in one period give 2,
        /// whereas Average would give 1.
        /// </summary>
        private static string GetStatistic(string metricName)
        {
            return metricName switch
            {
                "ConnectionFailure" => "Sum",
                "SessionDisconnect" => "Sum",
                "Unhealthy" => "Maximum",
                "Available" => "Maximum",   
                "UserConnected" => "Maximum",   
                _ => "Average"
            };
        }

        /// <summary>
        /// The unit string is stored on the series for display and is not sent to CloudWatch; every
        /// metric not listed, such as CPUUsage or UDPPacketLossRate, is labelled Percent.
        /// </summary>
        private static string GetUnit(string metricName)
        {
            return metricName switch
            {
                "InSessionLatency" => "Milliseconds",
                "ConnectionFailure" => "Count",
                "SessionDisconnect" => "Count",
                "Available" => "Count",   
                "Unhealthy" => "Count",   
                "UserConnected" => "Count",   
                _ => "Percent"
            };
        }
  
        /// <summary>
        /// Yields consecutive slices of at most size items, each as a new list; an empty input
        /// yields nothing. Example: 7 items with size 3 give items 0..2, 3..5 and 6.
        /// </summary>
        static IEnumerable<List<T>> Chunk<T>(IList<T> items, int size)
        {
            int i = 0;
            while (i < items.Count)
            {
                // Math.Min shortens only the final slice; items are copied by index, which is why
                // the input is an IList.
                int take = Math.Min(size, items.Count - i);
                var list = new List<T>(take);
                for (int j = 0; j < take; j++) list.Add(items[i + j]);
                yield return list;
                i += size;
            }
        }
    }
}
