/*
 * Serves the AppStream pages of the portal. Its actions read fleet, session, usage and pricing
 * data through IAmazonAppStreamService and related services, wrap the results in view models, and
 * return views, partial views or JSON. Write actions such as start, stop, edit fleet and expire
 * session call the same service. They then either redirect back to Index with a TempData message
 * or return an AjaxResult to the script that posted. Session detail pages combine per-instance
 * stats, reduced by AggregateStatData, with CloudWatch metrics that GetSessionGraphs sorts into
 * fixed buckets and renders through CreateMetricChartBase64Png. Nothing is kept between requests
 * except the injected services.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using WSM.ViewModels.Workspaces;
using Amazon.AppStream.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Amazon;
using Models.Dto;
using Models.Dto.AppStream;
using Models.Filtering;
using Models.Pagination;
using Services;
using Services.AmazonWsm;
using WSM.ViewModels.AppStream;
using WSM.ViewModels.WorkspacesPools;

namespace WSM.Controllers
{
    /// <summary>
    /// The class-level Authorize requires a signed-in user for every action; ExpireSession adds a
    /// named permission policy on top of that.
    /// </summary>
    [Authorize]
    public class AppStreamController : WsmController
    {

        
        /// <summary>
        /// Service references are set once in the constructor and only read afterwards; all AWS
        /// work goes through these services rather than through SDK clients held here.
        /// </summary>
        private readonly IAmazonAppStreamService _amazonAppStreamService;
        private readonly IAmazonCloudWatchService _amazonCloudWatchService;
        private readonly IWorkspacesPooledService _workspacesPooledService;
        private readonly IConfigurationService _configurationService;
        private readonly IResourcesService _resourcesService;
        private readonly IAmazonCoreService _amazonCoreService;
        /// <summary>
        /// The configuration service comes from the shared service bundle, which is also handed to
        /// the base controller; the other services arrive as separate parameters.
        /// </summary>
        public AppStreamController(IServiceBundle serviceBundle, IWorkspacesPooledService workspacesPooledService, IAmazonCloudWatchService amazonCloudWatchService, IResourcesService resourcesService, IAmazonCoreService amazonCoreService, IAmazonAppStreamService amazonAppStreamService) : base(serviceBundle)
        {
            _amazonAppStreamService = amazonAppStreamService;
            _workspacesPooledService=workspacesPooledService;
            _amazonCloudWatchService=amazonCloudWatchService;
            _configurationService=serviceBundle.ConfigurationService;
            _resourcesService=resourcesService;
            _amazonCoreService=amazonCoreService;

        }

        /// <summary>
        /// The dashboard is built from six service calls awaited one after another, so the page
        /// takes as long as all of them combined.
        /// </summary>
        public async Task<IActionResult> Index()
        {
            //Fleets
            var fleetStackCollection = await _amazonAppStreamService.GetFleetStacks();

            var model = new AppStreamDashboardViewModel
            {
                FleetStackCollection = fleetStackCollection,
                UsersConnected = await _amazonAppStreamService.ConnectedUsersCount(),
                SessionsToday = await _amazonAppStreamService.SessionsByDate(DateTime.Today,DateTime.Today),
                PriceToday = await _amazonAppStreamService.GetTotalCostByDate(DateTime.Today, DateTime.Today),
                PriceWeek = await _amazonAppStreamService.GetTotalCostByDate(DateTime.Today.AddDays(-6), null),
                SessionsWeek = await _amazonAppStreamService.SessionsByDate(DateTime.Today.AddDays(-6),null)
            };
            return View(model);
        }
        /// <summary>
        /// Lists the sessions currently running on one fleet; account and region are carried into
        /// the view model so the page can repeat them in follow-up requests.
        /// </summary>
        public async Task<IActionResult> ViewFleetSessions(string fleetName, string account, string region)
        {
            var sessions = await _amazonAppStreamService.GetActiveFleetSessions(fleetName, account, region);
            var model = new ViewFleetSessionsViewModel
            {
                FleetName = fleetName,
                Account = account,
                Region = region,
                Sessions = sessions
            };
            return View(model);
        }
        public async Task<IActionResult> SessionUsage(string fleetName, string account, string region, DateTime? date)
        {

            // Without a date the page shows the current month; any day or time in a supplied date
            // is discarded, because only its year and month are used below.
            var modelDate = date ?? new DateTime(DateTime.Now.Year,DateTime.Now.Month,1);
            var year = modelDate.Year;
            var month = modelDate.Month;
            var startDate = new DateTime(modelDate.Year, modelDate.Month, 1);
            // The range ends on the last second of the month: DaysInMonth returns 29 for a
            // leap-year February, so the range ends on the 29th at 23:59:59.
            var endDate = new DateTime(modelDate.Year, modelDate.Month,
                DateTime.DaysInMonth(modelDate.Year, modelDate.Month), 23, 59, 59);

            // Only DiscountPercent is projected out of the portal configuration, and it reaches
            // the view as DiscountPercentage.
            var configuration = await _configurationService.GetConfigurationProperties(p => new PortalConfiguration()
            {
                DiscountPercent = p.DiscountPercent
            });
            var customSettings = await _configurationService.GetCustomSettings();
            var history = await _amazonAppStreamService.GetFleetHistory(fleetName,account,region,startDate,endDate);
            // Per-user usage is requested by year and month rather than by the start and end
            // computed above, so both calls refer to the same calendar month.
            var usagePerUser = await _amazonAppStreamService.GetFleetUserSessionUsage(year,month,fleetName,account,region);


            var model = new AppStreamSessionUsageViewModel
            {
                Date = modelDate,
                FleetName = fleetName,
                Account = account,
                Region = region,
                DiscountPercentage = configuration.DiscountPercent,
                CustomSettings = customSettings,

                FleetHistory = history,
                FleetUsagePerUser = usagePerUser,
            };

            return View(model);
        }

        /// <summary>
        /// Returns a partial view for one hour block; blockTime and fleetName go straight to the
        /// service with no account or region, unlike the other fleet lookups here.
        /// </summary>
        public async Task<IActionResult> ViewUsageBlock(DateTime blockTime, string fleetName)
        {
            var response = await _amazonAppStreamService.GetHourBlockFleetHistory(blockTime,fleetName);

            var model = new ViewFleetUsageBlockViewModel
            {
                FleetHistory = response
            };
            return PartialView(model);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StartFleet(string fleetName, string account, string region)
        {
            // The service takes account, region and fleet name in that order, which differs from
            // this action's parameter order.
            await _amazonAppStreamService.StartFleet(account, region, fleetName);

            // TempData survives the redirect, so Index can show the message on the next request;
            // this action only issues the call and never checks the fleet state afterwards.
            TempData["SuccessMessage"] = $"Start requested for fleet {fleetName}.";
            return RedirectToAction(nameof(Index));
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StopFleet(string fleetName, string account, string region)
        {
            // Mirrors StartFleet, with the same argument order and the same redirect-with-message
            // pattern.
            await _amazonAppStreamService.StopFleet(account, region, fleetName);
            TempData["SuccessMessage"] = $"Stop requested for fleet {fleetName}.";
            return RedirectToAction(nameof(Index));
        }
        [HttpGet]
        public async Task<IActionResult> EditFleet(string fleetName, string account, string region)
        {
            // The current fleet settings fill the edit form.
            var fleet = await _amazonAppStreamService.GetFleet(fleetName, account, region);

            // Nullable numeric settings fall back to 0 through GetValueOrDefault when the fleet
            // leaves them unset. Instance types come from a helper, and images are listed for the
            // fleet's own account and region.
            var model = new EditFleetViewModel()
            {
                FleetName = fleetName,
                Account = account,
                Region = region,
                FleetDescription = fleet.Description,
                FleetDisplayName = fleet.DisplayName,
                FleetImageName = fleet.ImageName,
                FleetImageArn = fleet.ImageArn,
                InstanceType = fleet.InstanceType,
                Status = fleet.State.Value,
                DesiredInstances = fleet.ComputeCapacityStatus.Desired.GetValueOrDefault(),
                DisconnectTimeout = fleet.DisconnectTimeoutInSeconds.GetValueOrDefault(),
                IdleDisconnectTimeout = fleet.IdleDisconnectTimeoutInSeconds.GetValueOrDefault(),
                MaxUserDuration = fleet.MaxUserDurationInSeconds.GetValueOrDefault(),
                InstanceTypeList = AppStreamHelper.GetInstanceTypes(),
                ImageList = await _amazonAppStreamService.GetRegionImages(account,region)
                
            };
            return PartialView(model);
        }
        [HttpPost]
        public async Task<IActionResult> EditFleet(EditFleetViewModel model)
        {

            // The stored fleet is read before validation so that settings not on the form can be
            // copied into the update request.
            var existingFleet = await _amazonAppStreamService.GetFleet(model.FleetName, model.Account, model.Region);

            if (ModelState.IsValid)
            {
                // IamRoleArn, DomainJoinInfo, VpcConfig and EnableDefaultInternetAccess are resent
                // from the existing fleet, so the update carries their current values alongside
                // the edited ones.
                var updateRequest = new Amazon.AppStream.Model.UpdateFleetRequest
                {
                    Name = model.FleetName,
                    DisplayName = model.FleetDisplayName,
                    Description = model.FleetDescription,
                    DisconnectTimeoutInSeconds = model.DisconnectTimeout,
                    IdleDisconnectTimeoutInSeconds = model.IdleDisconnectTimeout,
                    IamRoleArn = existingFleet.IamRoleArn,
                    DomainJoinInfo = existingFleet.DomainJoinInfo,
                    VpcConfig = existingFleet.VpcConfig,
                    EnableDefaultInternetAccess = existingFleet.EnableDefaultInternetAccess,
                    ComputeCapacity = new ComputeCapacity
                    {
                        DesiredInstances = model.DesiredInstances.Value
                    }
                };
                // MaxUserDuration, InstanceType and ImageArn are added only when the fleet state
                // is exactly STOPPED. In any other state the posted values for these three are
                // ignored, while the remaining edits are still sent.
                if (existingFleet.State.Value == "STOPPED")
                {
                    updateRequest.MaxUserDurationInSeconds = model.MaxUserDuration;
                    updateRequest.InstanceType = model.InstanceType;
                    updateRequest.ImageArn = model.FleetImageArn;
                }
                await _amazonAppStreamService.UpdateFleet(updateRequest, model.Account, model.Region);
                // Success is reported as JSON, while the invalid path below returns an HTML
                // partial, so the calling script receives a different kind of content in each
                // case.
                return Json(new AjaxResult<bool>(true));
            }
            // The dropdown lists are not posted back with the form, so they are rebuilt before the
            // partial is shown again with its validation errors.
            model.InstanceTypeList = AppStreamHelper.GetInstanceTypes();
            model.ImageList = await _amazonAppStreamService.GetRegionImages(model.Account, model.Region);
            return PartialView(model);
        }
        [HttpPost]
        [Authorize(Policy = "Permissions.AppStream.EndSession")]
        public async Task<ActionResult> ExpireSession(string id)
        {
            // The signed-in user's name is passed along with the session id, and the service's
            // true or false outcome is returned inside AjaxResult.
            var result = await _amazonAppStreamService.ExpireSession(id, User.Identity.Name);
            return Json(new AjaxResult<bool>(result));
        }

        public async Task<IActionResult> ViewAppStreamByInstance(string instanceId, string userId, string sessionId, DateTime? date = null, bool enableDateChange = false)
        {
            // A null date is passed to the stats call unchanged, while the view model shows
            // today's date in that case.
            var instanceStats = await _workspacesPooledService.GetInstanceStats(instanceId, userId, date);

            // The session record supplies the account, region and fleet name shown in the view,
            // since the request itself does not carry them.
            var session = await _amazonAppStreamService.GetSession(sessionId);
            // AggStats is derived from the same stats list as PoolStatistics, so both views of the
            // data cover the same samples.
            var viewmodel = new ViewPoolSessionViewModel
            {
                PoolStatistics = instanceStats,
                AggStats = AggregateStatData(instanceStats),
                SessionDate = date ?? DateTime.Now.Date,
                UserId = userId,
                SessionId = sessionId,
                Account = session.Account,
                Region = session.Region,
                FleetName = session.FleetName
            };



            // The row with the highest id is taken as the latest sample for the free-space
            // figures; with no stats, FreeC and FreeD keep their defaults.
            if (instanceStats.OrderByDescending(x=>x.id).FirstOrDefault() is {} last)
            {
                // Free percentage = 100 / total * available, rounded to two places. For RootTotal
                // 200 and RootAvailable 50: 100 / 200 = 0.5, and 0.5 * 50 = 25.00. The decimal
                // cast keeps the division from running in whole numbers.
                viewmodel.FreeC = Math.Round((decimal)100 / last.RootTotal * last.RootAvailable, 2);
                viewmodel.FreeD = Math.Round((decimal)100 / last.UserTotal * last.UserAvailable,2);
            }

            
            return PartialView(viewmodel);
        }

        /// <summary>
        /// Only the region and account filter lists are loaded here; the session rows are served by
        /// SessionsJson.
        /// </summary>
        public async Task<IActionResult> Sessions(UsersConnectedViewModel model)
        {
            model.Regions = await _resourcesService.GetRegions();
            model.Accounts = await _amazonCoreService.GetAccounts();
            return View(model);
        }
        
        /// <summary>
        /// The filter and paging request is bound from the incoming request, and the service
        /// response is returned as a 200 body without further shaping.
        /// </summary>
        public async Task<IActionResult> SessionsJson(SessionsRequest request)
        {
            var response = await _amazonAppStreamService.AppStreamSessions(request);

            return Ok(response);
        }
        /// <summary>
        /// Follows the same pattern as Sessions: the page gets the filter lists and PricingJson
        /// serves the figures.
        /// </summary>
        public async Task<IActionResult> Pricing(PricingViewModel model)
        {
            model.Regions = await _resourcesService.GetRegions();
            model.Accounts = await _amazonCoreService.GetAccounts();
            return View(model);
        }
        public async Task<IActionResult> PricingJson(PricingRequest request)
        {
            var response = await _amazonAppStreamService.AppStreamPricing(request);

            return Ok(response);
        }
        /// <summary>
        /// Builds one chart per known metric for a single session. The bucket list below is the
        /// fixed set of charts the view receives, and each metric response is routed to the bucket
        /// whose CloudWatchName matches its Name.
        /// </summary>
        public async Task<IActionResult> GetSessionGraphs(string account, string region, string fleet, string instanceId, string sessionId, DateTime date)
        {
            var configuration = await _configurationService.GetConfiguration();
            var traceId = HttpContext.TraceIdentifier;
            var start = DateTime.Now;
            var metricBuckets = new List<MetricChartImageViewModel>
            {                            
                new()
                {
                    // Group decides which section a chart falls under, CloudWatchName must match
                    // the names in the metric responses, and Title and Height are handed to the
                    // chart renderer.
                    Group = "Session",
                    CloudWatchName = "InSessionLatency",
                    Title = "Session Latency",
                    Height = 200,
                    Unit = "ms",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Session",
                    CloudWatchName = "UDPPacketLossRate",
                    Title = "Session Packet Loss",
                    Height = 200,
                    Unit = "%",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Connection",
                    CloudWatchName = "ConnectionDuration",
                    Title = "Connection Duration",
                    Height = 200,
                    Unit = "secs",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Connection",
                    CloudWatchName = "FramesPerSecond",
                    Title = "Frames Per Secion",
                    Height = 200,
                    Unit = "Count",
                    GraphSeries = new List<GraphSeries>(),
                },
                
                new()
                {
                    Group = "Bandwidth",
                    CloudWatchName = "Bandwidth",
                    Title = "Bandwidth",
                    Height = 200,
                    Unit = "Mbps",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Bandwidth",
                    CloudWatchName = "BandwidthInbound",
                    Title = "Bandwidth Inbound",
                    Height = 200,
                    Unit = "Mbps",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "CPU",
                    CloudWatchName = "CPUQueueLength",
                    Title = "CPU Queue Length",
                    Height = 200,
                    Unit = "Count",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "CPU",
                    CloudWatchName = "CpuUtilizationInstance",
                    Title = "CPU Utilization",
                    Height = 200,
                    Unit = "%",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Memory",
                    CloudWatchName = "MemoryPageHardFaults",
                    Title = "Memory Page Hard Faults",
                    Height = 200,
                    Unit = "Count",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Memory",
                    CloudWatchName = "MemoryUtilizationInstance",
                    Title = "Memory Utilization",
                    Height = 200,
                    Unit = "%",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Volumes",
                    CloudWatchName = "DiskUtilizationInstance",
                    Title = "Disk Utilization",
                    Height = 200,
                    Unit = "%",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Volumes",
                    CloudWatchName = "DiskIoQueueLength",
                    Title = "Disk IO Queue Length",
                    Height = 200,
                    Unit = "Count",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Volumes",
                    CloudWatchName = "DiskReadOperations",
                    Title = "Disk Read Operations",
                    Height = 200,
                    Unit = "Count",
                    GraphSeries = new List<GraphSeries>(),
                },
                new()
                {
                    Group = "Volumes",
                    CloudWatchName = "DiskWriteOperations",
                    Title = "Disk Write Operations",
                    Height = 200,
                    Unit = "Count",
                    GraphSeries = new List<GraphSeries>(),
                },
            };
            // When CloudWatch is disabled in configuration, no metrics are fetched, so every
            // bucket stays empty and gets no image.
            if (!configuration.DisableCloudWatch)
            {                
                var responseList = await _amazonCloudWatchService.GetSessionMetricsAsync(account, region, fleet, instanceId, sessionId, date);
                foreach (var response in responseList)
                {
                    // Names are matched ignoring case. A response with no matching bucket is
                    // dropped, and several responses with the same name all land in one bucket as
                    // separate series.
                    var metricBucket =
                        metricBuckets.FirstOrDefault(x =>
                            string.Equals(x.CloudWatchName, response.Name, StringComparison.OrdinalIgnoreCase));
                    metricBucket?.GraphSeries.Add(response);
                }
            }
            foreach (var metricBucket in metricBuckets)
            {
                 // Width is fixed at 400 and height comes from the bucket; a bucket with no
                 // plottable points gets an empty string.
                 metricBucket.Base64Png = CreateMetricChartBase64Png(metricBucket.GraphSeries,metricBucket.Title,400,metricBucket.Height);
                // HasImage follows the series count, not the rendered result, so series holding
                // only points without Y values give HasImage true alongside an empty Base64Png.
                metricBucket.HasImage = metricBucket.GraphSeries.Any();
            }
            var model = new ViewWorkspaceDetailsViewModel
            {
                MetricCharts = metricBuckets,
                SessionDate = date
            };
            return PartialView(model);
        }
        /// <summary>
        /// Draws every series of one metric as lines on a single chart with a shared Y range, and
        /// returns the image as a base64 PNG string.
        /// </summary>
        public string CreateMetricChartBase64Png(List<GraphSeries> series,string title, int width = 400, int height = 200)
            {
                const double yPadFraction = 0.08;
                var gridColor = ScottPlot.Color.FromHex("#f1f1f4");
                var pointColor = ScottPlot.Color.FromHex("#7239ea");
                var axisTextColor = ScottPlot.Color.FromHex("#7e8299");    

                var plot = new ScottPlot.Plot();
                // Non-null points from every series are pooled first so that the Y limits and grid
                // lines cover all lines on the chart, not just one.
                var allPoints = series
                    .SelectMany(s => s.Points)
                    .Where(p => p.YValue.HasValue)
                    .OrderBy(p => p.XValue)
                    .ToList();

                // With no plottable point there is no chart, and the caller receives string.Empty.
                if (!allPoints.Any())
                    return string.Empty;

                // The bottom axis holds time values, and its labels show only hours and minutes.
                var xAxis = plot.Axes.DateTimeTicksBottom();

                var dtAxis = (ScottPlot.TickGenerators.DateTimeAutomatic)xAxis.TickGenerator;

                dtAxis.LabelFormatter = (DateTime dt) => dt.ToString("HH:mm");

                // The built-in grid is hidden and replaced by the five evenly spaced horizontal
                // lines drawn below in a lighter colour.
                plot.HideGrid();
                

                var minY = allPoints.Min(p => p.YValue.Value);
                var maxY = allPoints.Max(p => p.YValue.Value);

                // A flat series would give a zero-height range. Widening it by one unit keeps
                // padding and grid spacing above zero: values that are all 5 give limits of 4.92
                // and 6.08.
                if (Math.Abs(maxY - minY) < 0.000001)
                    maxY = minY + 1;

                // Eight percent of the range is added above and below; for values from 10 to 60
                // the pad is 4, so the limits are 6 and 64.
                var pad = (maxY - minY) * yPadFraction;
                var minYPadded = minY - pad;
                var maxYPadded = maxY + pad;
                for (var i = 0; i < 5; i++)
                {
                    // Each line sits at i/4 of the way through the padded range; with limits 6 and
                    // 64 the lines fall at 6, 20.5, 35, 49.5 and 64.
                    var y = minYPadded + (maxYPadded - minYPadded) * i / (5 - 1);
                    var line = plot.Add.HorizontalLine(y);
                    line.Color = gridColor;
                    line.LineWidth = 1;
                }


                foreach (var item in series)
                {
                    // Each series is filtered and sorted on its own, so its line joins its points
                    // in time order.
                    var points = item.Points
                        .Where(x => x.YValue.HasValue)
                        .OrderBy(x => x.XValue)
                        .ToList();


                    if (!points.Any())
                        continue;

                    // A marker size of 0 draws the line without dots, and every series gets the
                    // same colour and width.
                    var scatter = plot.Add.Scatter(
                        points.Select(x => x.XValue).ToArray(),
                        points.Select(x => x.YValue.Value).ToArray()
                    );
                    scatter.Color = pointColor;
                    scatter.LineWidth = 1.5f;
                    scatter.MarkerSize = 0;
                }

                // Y is fixed to the padded range so the manual grid lines land on the plot edges
                // and across it, while X is fitted to the data.
                plot.Axes.SetLimitsY(minYPadded, maxYPadded);
                plot.Axes.AutoScaleX();


                // Frame lines are removed on all four sides.
                plot.Axes.Left.FrameLineStyle.Width = 0; 
                plot.Axes.Right.FrameLineStyle.Width = 0; 
                plot.Axes.Top.FrameLineStyle.Width = 0; 
                plot.Axes.Bottom.FrameLineStyle.Width = 0;


                // The right and top axes are hidden and the axis titles are cleared, leaving tick
                // labels only on the left and bottom.
                plot.Axes.Right.IsVisible=false;
                plot.Axes.Top.IsVisible=false;

                plot.Axes.Left.TickLabelStyle.ForeColor = axisTextColor;
                plot.Axes.Bottom.TickLabelStyle.ForeColor = axisTextColor;

                plot.Axes.Left.Label.Text = "";
                plot.Axes.Bottom.Label.Text = "";

                plot.FigureBackground.Color = ScottPlot.Colors.White;
                plot.DataBackground.Color = ScottPlot.Colors.White;

                // The chart is rendered at the requested size, and its PNG bytes are
                // base64-encoded for embedding in the view.
                var bytes = plot.GetImageBytes(width, height, ScottPlot.ImageFormat.Png);
                return Convert.ToBase64String(bytes);
            }
        /// <summary>
        /// Reduces the per-sample instance stats so that, for each calendar day and each of six
        /// metrics, only the lowest and highest samples remain, as Min and Max rows sorted by time.
        /// </summary>
        private List<AggregatedUtilisationData> AggregateStatData(List<Stat> dataPoints)
        {
            var agg = new List<AggregatedUtilisationData>();

            // Samples are grouped by the calendar date of Updatetime, so the cap below applies to
            // each day separately.
            var days = dataPoints.GroupBy(d => d.Updatetime.Date);

            // interval caps how many extreme samples are kept per metric per day.
            var interval = 20;
            foreach (var day in days)
            {
                // A day with fewer samples than the cap uses all of them. With 7 samples, each
                // metric yields 7 Min and 7 Max rows, the same samples in opposite order; a day of
                // 50 samples gives 20 of each, or 240 rows across the six metrics.
                var hourCount = interval;
                if (day.Count() < interval)
                {
                    hourCount = day.Count();
                }

                //CPU
                var cpuMin = day.OrderBy(g => g.ProcessorInUse).ToList();
                // Sorting ascending and descending puts the lowest and highest samples at the same
                // index, so Min row i is the i-th smallest and Max row i is the i-th largest.
                var cpuMax = day.OrderByDescending(g => g.ProcessorInUse).ToList();
                for (var i = 0; i < hourCount; i++)
                {
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = cpuMin[i].Updatetime,
                        Utilization = cpuMin[i].ProcessorInUse,
                        Type = "CPU",
                        Extremum = "Min"
                    });
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = cpuMax[i].Updatetime,
                        Utilization = cpuMax[i].ProcessorInUse,
                        Type = "CPU",
                        Extremum = "Max"
                    });
                }

                //RAM
                var ramMin = day.OrderBy(g => g.MemoryInUse).ToList();
                var ramMax = day.OrderByDescending(g => g.MemoryInUse).ToList();
                for (var i = 0; i < hourCount; i++)
                {
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = ramMin[i].Updatetime,
                        Utilization = ramMin[i].MemoryInUse,
                        Type = "Memory",
                        Extremum = "Min"
                    });
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = ramMax[i].Updatetime,
                        Utilization = ramMax[i].MemoryInUse,
                        Type = "Memory",
                        Extremum = "Max"
                    });
                }

                //diskreads
                var diskReadsMin = day.OrderBy(g => g.DiskReads).ToList();
                // The disk, network-received and network-sent blocks repeat the CPU pattern on
                // their own fields, and each tags its rows with a different Type.
                var diskReadsMax = day.OrderByDescending(g => g.DiskReads).ToList();
                for (var i = 0; i < hourCount; i++)
                {
                    // Disk and network counters are cast to long before being stored as
                    // Utilization.
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = diskReadsMin[i].Updatetime,
                        Utilization = (long)diskReadsMin[i].DiskReads,
                        Type = "DiskRead",
                        Extremum = "Min"
                    });
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = diskReadsMax[i].Updatetime,
                        Utilization = (long)diskReadsMax[i].DiskReads,
                        Type = "DiskRead",
                        Extremum = "Max"
                    });
                }

                //diskwrites
                var diskWritesMin = day.OrderBy(g => g.DiskWrites).ToList();
                var diskWritesMax = day.OrderByDescending(g => g.DiskWrites).ToList();
                for (var i = 0; i < hourCount; i++)
                {
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = diskWritesMin[i].Updatetime,
                        Utilization = (long)diskWritesMin[i].DiskWrites,
                        Type = "DiskWrite",
                        Extremum = "Min"
                    });
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = diskWritesMax[i].Updatetime,
                        Utilization = (long)diskWritesMax[i].DiskWrites,
                        Type = "DiskWrite",
                        Extremum = "Max"
                    });
                }

                //NetworkReceived
                var networkReceivedMin = day.OrderBy(g => g.NetworkReceived).ToList();
                var networkReceivedMax = day.OrderByDescending(g => g.NetworkReceived).ToList();
                for (var i = 0; i < hourCount; i++)
                {
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = networkReceivedMin[i].Updatetime,
                        Utilization = (long)networkReceivedMin[i].NetworkReceived,
                        Type = "NetIn",
                        Extremum = "Min"
                    });
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = networkReceivedMax[i].Updatetime,
                        Utilization = (long)networkReceivedMax[i].NetworkReceived,
                        Type = "NetIn",
                        Extremum = "Max"
                    });
                }

                //network sent
                var networkSentMin = day.OrderBy(g => g.NetworkSent).ToList();
                var networkSentMax = day.OrderByDescending(g => g.NetworkSent).ToList();
                for (var i = 0; i < hourCount; i++)
                {
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = networkSentMin[i].Updatetime,
                        Utilization = (long)networkSentMin[i].NetworkSent,
                        Type = "NetOut",
                        Extremum = "Min"
                    });
                    agg.Add(new AggregatedUtilisationData
                    {
                        Date = day.Key,
                        Timestamp = networkSentMax[i].Updatetime,
                        Utilization = (long)networkSentMax[i].NetworkSent,
                        Type = "NetOut",
                        Extremum = "Max"
                    });
                }

            }

            // Rows from all days and metrics are merged into one list ordered by sample time;
            // OrderBy is stable, so rows with equal timestamps keep their insertion order, metric
            // by metric.
            return agg.OrderBy(a => a.Timestamp).ToList();

        }
    }
}
