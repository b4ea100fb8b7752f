/*
 * Serves the reporting area of the web app: page actions build view models from workspace, user,
 * audit, cost-optimiser and report services and render them, while companion Json and partial
 * actions supply table data and fragments that those pages request afterwards. CSV export actions
 * turn service results into streams through CsvHelper and return them as downloads with fixed or
 * minute-stamped file names. Background job reports read Hangfire's current job storage directly
 * through its monitoring API, paging through queues and the failed list with private helpers that
 * also format job names and arguments. Several cost pages derive a DryRun flag from the
 * cost-optimiser setting, and many queries are scoped by the signed-in user's name.
 */
#pragma warning disable 8600, 8602, 8603

using System.Text.Json;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Dto;
using Models.Enums;
using Models.Filtering;
using Models.Pagination;
using Utilities;
using Services;
using Services.AmazonWsm;
using WSM.ViewModels.Reports;

namespace WSM.Controllers;

/// <summary>
/// The class-level Authorize means every action needs a signed-in user and passes through
/// ConfigurationCheckFilter first; actions with their own policy attribute add a permission check
/// on top of that.
/// </summary>
[Authorize]
[ServiceFilter(typeof(Filters.ConfigurationCheckFilter))]
public class ReportController : WsmController
{
	/// <summary>
	/// Kept as a field, and not only used to obtain the core service, because WorkspaceQuotas reads
	/// AmazonWorkspaceUpdateService from it on each request.
	/// </summary>
	private readonly IAmazonServiceFactory _amazonServiceFactory;
	private readonly IAmazonCoreService _amazonCoreService;
	private readonly IAuditService _auditService;
	private readonly IConfigurationService _configurationService;
	private readonly ICostOptimiserService _costOptimiserService;
	private readonly ILoggingService _loggingService;
	private readonly IResourcesService _resourcesService;
	private readonly IUserService _userService;
	private readonly IWorkspacesService _workspaceService;
	/// <summary>
	/// Held as the concrete ReportService type rather than an interface, so the container must
	/// register that class itself for construction to succeed.
	/// </summary>
	private readonly ReportService _reportService;

	public ReportController(
		IServiceBundle serviceBundle,
		IUserService userService,
		IAuditService auditService,
		ICostOptimiserService costOptimiserService,
		IAmazonServiceFactory amazonServiceFactory,
		IResourcesService resourcesService,
		ReportService reportService) : base(serviceBundle)
	{
		// Configuration, workspace, logging and user services come from the shared bundle, while
		// the others are injected one by one.
		_configurationService = serviceBundle.ConfigurationService;
		_auditService = auditService;
		_costOptimiserService = costOptimiserService;
		_workspaceService = serviceBundle.WorkspacesService;
		_amazonServiceFactory = amazonServiceFactory;
		_loggingService = serviceBundle.LoggingService;
		_userService = serviceBundle.UserService;
		_resourcesService = resourcesService;
		_reportService = reportService;

		// The core service is taken from the factory once here, so LatencyReport uses the instance
		// that existed when the controller was built.
		_amazonCoreService = _amazonServiceFactory.AmazonCoreService;
		_userService = serviceBundle.UserService;
	}

	public async Task<IActionResult> AuditLog()
	{
		// The view is recorded in the log before the model is built, so every page load counts as
		// an access even if the grid later fetches nothing.
		_loggingService.CreateLog("Audit Log Accessed", "The audit log report has been viewed by a user", null, null, User.Identity.Name, default, "ReportController", "AuditLog");

		// The default window runs from midnight yesterday to the current moment; the page then
		// loads rows through AuditLogJson with whatever range it posts.
		var model = new AuditLogViewModel
		{
			FromDate = DateTime.Today.AddDays(-1),
			ToDate = DateTime.Now
		};

		return View(model);
	}

	[HttpPost]
	public async Task<IActionResult> AuditLogJson(AuditLogDataRequest request)
	{
		var result = await _auditService.GetFilteredOrderedAuditLogList(request);

		return Ok(result);
	}

	public async Task<IActionResult> BundleImage(BundleImageViewModel model)
	{
		// The model arrives bound from the query string, and its Account, Region, Directory and
		// BundleId values pick the image data that is attached before the same model is rendered.
		model.BundleImages =
			await _workspaceService.GetBundleImageData(model.Account, model.Region, model.Directory, model.BundleId);

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> BundleOverview()
	{
		var model = new BundleOverviewViewModel
		{
			Bundles = await _workspaceService.GetBundleOverviewData()
		};

		return View(model);
	}

	public async Task<IActionResult> ClientOverview()
	{
		return View();
	}

	[HttpGet]
	public async Task<IActionResult> ClientOverviewData()
	{
		// Rows are returned as the _clientOverview partial, so the ClientOverview page shell loads
		// this fragment separately.
		var rows = await _workspaceService.GetClientOverviewData();
		return PartialView("_clientOverview", rows);
	}

	[HttpGet]
	public async Task<IActionResult> ClientOverviewDetails(string accountId, string clientProduct, string platform, string clientVersion)
	{
		// All four query values are passed through unchanged to select the detail rows shown in
		// the _ClientOverviewDetail partial.
		var rows = await _workspaceService.GetClientOverviewDetails(accountId, clientProduct, platform, clientVersion);

		return PartialView("_ClientOverviewDetail", rows);
	}

	[HttpGet]
	public async Task<IActionResult> ExportClientVersionReport()
	{
		var workspaces = await _workspaceService.GetClientOverviewDetailsForAll();
		var csvStream = CsvHelper.ConvertToCsvStream(workspaces);
		// The timestamp has minute precision, so two exports in the same minute get the same name.
		var fileName = $"WorkSpaces-{DateTime.Now:yyyyMMddHHmm}.csv";

		return File(csvStream, "text/csv", fileName);
	}

	public async Task<IActionResult> ComputeObjectsNoWorkspace(bool ping)
	{
		var model = new ComputeObjectViewModel
		{
			ComputerObjects = await _workspaceService.GetComputeObjectsWithNoWorkspace(ping)
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> CostEstimator()
	{
		// The configuration and dry-run values are read first; the four cost-optimiser queries
		// that follow are awaited one after another, each scoped to the signed-in user's name.
		var config = await _configurationService.GetConfiguration();
		var dryRun = _configurationService.GetDryRunMode();
		var username = User.Identity.Name;

		var model = new CostEstimatorViewModel
		{
			Recommendations = await _costOptimiserService.GetAnalysisRecommendationData(username),
			Stats = await _costOptimiserService.GetEfficiencyStats(username),
			Compute = await _costOptimiserService.GetComputeStats(username),
			MonthlySpend = await _costOptimiserService.GetMonthlyCost(username),
			DryMode = dryRun
		};

		return View(model);
	}

	[HttpPost]
	public async Task<IActionResult> CostEstimatorJson(CostOptimiserDataRequest request)
	{
		// The username is overwritten from the signed-in identity, so any value posted by the
		// client is ignored.
		request.Username = User.Identity.Name;
		var result = await _costOptimiserService.GetAnalysisHourData(request);

		return Ok(result);
	}

	public async Task<IActionResult> CostOptimizerIssues()
	{
		var model = new CostOptimizerIssuesViewModel
		{
			InvalidCoDirectories = new List<Models.Directory>()
		};

		var directories = await _resourcesService.GetDirectories(false);

		// Directories whose IDs start with "wsd-" are left out before checking; each remaining
		// directory is checked with its own awaited call, so the page takes longer as the
		// directory count grows.
		var filteredDirs = directories.Where(x => !x.DirectoryId.StartsWith("wsd-")).ToList();
		var invalidDirs = new List<Models.Directory>();

		foreach (var directory in filteredDirs)
		{
			var isValid = await _costOptimiserService.CheckCostOptimiserForDirectory(directory.DirectoryId);

			if (!isValid)
			{
				model.InvalidCoDirectories.Add(directory);
			}
		}

		return View(model);

	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> CostSummary(CostSummaryViewModel model)
	{
		try
		{

			var config = await _configurationService.GetConfiguration();

			var coInUse = _configurationService.GetCOInUse();
			var costSummaries = await _costOptimiserService.CostSummary();
			var costHistory = await _costOptimiserService.CostHistory("Amazon WorkSpaces");

			// DryRun starts as true and only the cost-optimiser setting turns it off, so the page
			// shows dry-run mode whenever that setting is off.
			model.DryRun = true;

			// If Cost Optimiser is in use, set DryRun to false
			if (coInUse)
			{
				model.DryRun = false;
			}

			model.Summaries = costSummaries;
			model.CostHistory = costHistory;

			// When no month was chosen, the first summary in the list sets the month, moved to day
			// 1; the null branch cannot be reached after Any() returns true for the list.
			if (model.SelectedDate is null && model.Summaries.Any())
			{
				var latestSummary = model.Summaries.FirstOrDefault();

				if (latestSummary == null)
				{
					model.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
				}
				else
				{
					model.SelectedDate = new DateTime(latestSummary.Year, latestSummary.Month, 1);
				}
			}

			// The breakdowns are keyed by the last day of the chosen month, for example day 30 for
			// a June selection and day 28 or 29 for February.
			var endOfMonth = new DateTime(model.SelectedDate.Value.Year, model.SelectedDate.Value.Month, DateTime.DaysInMonth(model.SelectedDate.Value.Year, model.SelectedDate.Value.Month));
			try
			{
				// The same breakdown call is made three times with different grouping keys: bundle
				// type, account and region.
				model.BreakdownByComputeType = await _costOptimiserService.GetCostBreakdown(endOfMonth, x => x.BundleType);
				model.BreakdownByAccount = await _costOptimiserService.GetCostBreakdown(endOfMonth, x => x.AccountId);
				model.BreakdownByRegion = await _costOptimiserService.GetCostBreakdown(endOfMonth, x => x.Region);

			}
			catch (Exception e)
			{
				// A failure here only loses the three breakdowns; the summaries and history
				// already set on the model still reach the view, and the error is logged as High
				// rather than Critical.
				this._loggingService.CreateErrorLog("Error fetching Cost Summary for end of month " + endOfMonth.ToString("yyyy-MM-dd") + ": " + e.Message,
					"CostOptimiserService", "CostSummary", LoggingSeverity.High, e);
			}

		}
		catch (Exception e)
		{
			// Any earlier failure is logged as Critical, and the view still renders with whatever
			// parts of the model were filled before the exception.
			this._loggingService.CreateErrorLog("Error fetching Cost Summary Report " + e.Message,
				"CostOptimiserService", "CostSummary", LoggingSeverity.Critical, e);
		}

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> CostSummaryDrilldownCompute(DateTime startOfMonth, string drilldownValue)
	{
		// The posted start-of-month date is turned into that month's last day to match the key
		// used by CostSummary; the breakdown then keeps rows whose bundle type equals the
		// drilldown value and groups them by workspace ID.
		var endOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, DateTime.DaysInMonth(startOfMonth.Year, startOfMonth.Month));

		var model = new CostSummaryDrillDownViewModel()
		{
			CostSummaryDrilldown = await _costOptimiserService.GetCostBreakdown(endOfMonth, x => x.BundleType == drilldownValue, x => x.WorkspaceID)
		};

		return PartialView("CostSummaryDrilldown", model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> CostSummaryDrilldownAccount(DateTime startOfMonth, string drilldownValue)
	{
		// Same month handling as the compute drilldown, but rows are kept when their account ID
		// matches the drilldown value.
		var endOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, DateTime.DaysInMonth(startOfMonth.Year, startOfMonth.Month));

		var model = new CostSummaryDrillDownViewModel()
		{
			CostSummaryDrilldown = await _costOptimiserService.GetCostBreakdown(endOfMonth, x => x.AccountId == drilldownValue, x => x.WorkspaceID)
		};

		return PartialView("CostSummaryDrilldown", model);
	}

	public async Task<IActionResult> CostSummaryDrilldownRegion(DateTime startOfMonth, string drilldownValue)
	{
		// Same month handling again, with rows kept when their region matches the drilldown value;
		// the three drilldowns share the CostSummaryDrilldown partial.
		var endOfMonth = new DateTime(startOfMonth.Year, startOfMonth.Month, DateTime.DaysInMonth(startOfMonth.Year, startOfMonth.Month));

		var model = new CostSummaryDrillDownViewModel()
		{
			CostSummaryDrilldown = await _costOptimiserService.GetCostBreakdown(endOfMonth, x => x.Region == drilldownValue, x => x.WorkspaceID)
		};

		return PartialView("CostSummaryDrilldown", model);
	}

	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> ErrorLog()
	{
		// Reuses AuditLogViewModel with the same default window as the audit page, while rows come
		// from ErrorLogJson.
		var model = new AuditLogViewModel()
		{
			FromDate = DateTime.Today.AddDays(-1),
			ToDate = DateTime.Now
		};

		return View(model);
	}

	[HttpPost]
	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> ErrorLogJson(AuditLogDataRequest request)
	{
		var result = await _auditService.GetFilteredOrderedErrorLogList(request);

		return Ok(result);
	}

	public async Task<IActionResult> GenerateOrphanedComputerObjects()
	{
		// Passing false for ping asks the service for the same list as ComputeObjectsNoWorkspace
		// without that option set.
		var orphanedComputers = await _workspaceService.GetComputeObjectsWithNoWorkspace(false);
		var csvStream = CsvHelper.ConvertToCsvStream(orphanedComputers);
		var fileName = "Orphaned-WorkSpaceTags.csv";

		return File(csvStream, "text/csv", fileName);
	}

	public async Task<IActionResult> GenerateUserActivityExport(string username)
	{
		var userActivity = await _userService.GetActivityForExport(username);
		var csvStream = CsvHelper.ConvertToCsvStream(userActivity);

		// Characters that are invalid in file names split the username and the pieces are joined
		// with underscores, with empty pieces dropped, so "a//b" becomes "a_b".
		var safeUsername = string.Join("_", username.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
		var fileName = $"UserActivity-{safeUsername}-{DateTime.Now:yyyyMMddHHmm}.csv";

		return File(csvStream, "text/csv", fileName);
	}

	public async Task<IActionResult> GenerateUserActivityExport7Days()
	{
		// Going back six days from now gives a range that covers today plus the six days before
		// it, which matches the seven days in the file name.
		var startDate = DateTime.Now.AddDays(-6);
		var userActivity = await _userService.GetActivityForExport(startDate);
		var csvStream = CsvHelper.ConvertToCsvStream(userActivity);

		var fileName = "UserActivity-Last7Days.csv";

		return File(csvStream, "text/csv", fileName);
	}

	public async Task<IActionResult> GenerateWorkSpaceTags()
	{
		var tags = await this._workspaceService.GetWorkspaceWithTags();
		var csvStream = CsvHelper.ConvertToCsvStream(tags);
		var fileName = "WorkSpaceTags.csv";

		return File(csvStream, "text/csv", fileName);
	}

	[Authorize(Policy = "Permissions.Navigation.Admin")] public IActionResult HangfireJobs()
	{
		// Uses the storage configured globally for Hangfire rather than an injected service, so
		// Hangfire must be set up before this page is requested.
		var monitoringApi = JobStorage.Current.GetMonitoringApi();
		var model = new HangfireJobsReportViewModel
		{
			EnqueuedJobs = GetEnqueuedJobs(monitoringApi),
			FailedJobs = GetFailedJobsLast30Minutes(monitoringApi)
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Admin")] [HttpGet] public IActionResult HangfireFailedJobDetails(string jobId)
	{
		// An empty or whitespace id is rejected with 400 before any storage scan, and an id with
		// no match returns 404.
		if (string.IsNullOrWhiteSpace(jobId))
		{
			return BadRequest("Missing job id.");
		}

		var monitoringApi = JobStorage.Current.GetMonitoringApi();
		var failedJob = FindFailedJobById(monitoringApi, jobId);

		if (failedJob == null)
		{
			return NotFound("Failed job could not be found.");
		}

		var model = new HangfireFailedJobDetailsViewModel
		{
			JobId = jobId,
			JobName = FormatJobName(failedJob.Job),
			FailedAt = failedJob.FailedAt,
			ExceptionType = failedJob.ExceptionType,
			ExceptionMessage = failedJob.ExceptionMessage,
			ExceptionDetails = failedJob.ExceptionDetails,
			Arguments = FormatArguments(failedJob.Job)
		};

		return PartialView("_HangfireFailedJobModal", model);
	}

	/// <summary>
	/// Lists each queue, asks for its enqueued count, and reads jobs in pages of 500 until the
	/// count is covered. The results are then sorted by queue name and enqueue time, and a job with
	/// no stored data appears as "Unknown job".
	/// </summary>
	private static List<HangfireEnqueuedJobViewModel> GetEnqueuedJobs(Hangfire.Storage.IMonitoringApi monitoringApi)
	{
		var results = new List<HangfireEnqueuedJobViewModel>();

		foreach (var queue in monitoringApi.Queues())
		{
			// Queues with no jobs are skipped, so no page request is made for an empty queue.
			var totalCount = monitoringApi.EnqueuedCount(queue.Name);

			if (totalCount <= 0)
			{
				continue;
			}

			const int pageSize = 500;

			// The page start advances by 500 each time, so a queue holding 1200 jobs is read with
			// starts of 0, 500 and 1000.
			for (var from = 0; from < totalCount; from += pageSize)
			{
				var jobs = monitoringApi.EnqueuedJobs(queue.Name, from, pageSize);

				foreach (var job in jobs)
				{
					results.Add(new HangfireEnqueuedJobViewModel
					{
						JobId = job.Key,
						Queue = queue.Name,
						JobName = FormatJobName(job.Value?.Job),
						EnqueuedAt = job.Value?.EnqueuedAt
					});
				}
			}
		}

		return results.OrderBy(x => x.Queue).ThenBy(x => x.EnqueuedAt).ToList();
	}

	/// <summary>
	/// Reads failed jobs in pages of 100 and keeps those whose failure time falls within the last
	/// 30 minutes of UTC time, skipping entries with no failure time, and returns them newest
	/// first.
	/// </summary>
	private static List<HangfireFailedJobViewModel> GetFailedJobsLast30Minutes(Hangfire.Storage.IMonitoringApi monitoringApi)
	{
		var results = new List<HangfireFailedJobViewModel>();
		var cutoff = DateTime.UtcNow.AddMinutes(-30);
		var totalFailed = monitoringApi.FailedCount();
		const int pageSize = 100;

		for (var from = 0; from < totalFailed; from += pageSize)
		{
			var failedJobs = monitoringApi.FailedJobs(from, pageSize);

			// An empty or null page ends the scan early, which covers the case where the failed
			// count shrinks while paging.
			if (failedJobs == null || failedJobs.Count == 0)
			{
				break;
			}

			foreach (var failedJob in failedJobs)
			{
				var failedAt = failedJob.Value?.FailedAt;

				if (!failedAt.HasValue)
				{
					continue;
				}

				// FailedJobs returns newest first, so we can stop once outside the 30-minute window.
				if (failedAt.Value < cutoff)
				{
					return results.OrderByDescending(x => x.FailedAt).ToList();
				}

				results.Add(new HangfireFailedJobViewModel
				{
					JobId = failedJob.Key,
					JobName = FormatJobName(failedJob.Value?.Job),
					FailedAt = failedAt,
					ExceptionType = failedJob.Value?.ExceptionType,
					ExceptionMessage = failedJob.Value?.ExceptionMessage
				});
			}
		}

		return results.OrderByDescending(x => x.FailedAt).ToList();
	}

	/// <summary>
	/// Scans the failed list page by page for an exact key match and returns null when the whole
	/// list holds none.
	/// </summary>
	private static Hangfire.Storage.Monitoring.FailedJobDto FindFailedJobById(Hangfire.Storage.IMonitoringApi monitoringApi, string jobId)
	{
		var totalFailed = monitoringApi.FailedCount();
		const int pageSize = 100;

		for (var from = 0; from < totalFailed; from += pageSize)
		{
			var failedJobs = monitoringApi.FailedJobs(from, pageSize);

			if (failedJobs == null || failedJobs.Count == 0)
			{
				break;
			}

			var match = failedJobs.FirstOrDefault(x => x.Key == jobId);

			// FirstOrDefault on key–value pairs gives a default pair with a null key when nothing
			// matches, so checking the key tells a real match from no match.
			if (!string.IsNullOrWhiteSpace(match.Key))
			{
				return match.Value;
			}
		}

		return null;
	}

	private static string FormatJobName(Hangfire.Common.Job job)
	{
		if (job == null)
		{
			return "Unknown job";
		}

		// Gives the declaring class's short name and the method name joined by a dot, without
		// namespace or arguments.
		return job.Type.Name + "." + job.Method.Name;
	}

	private static string FormatArguments(Hangfire.Common.Job job)
	{
		// A missing job, missing argument list or empty argument list all produce the same
		// placeholder text.
		if (job?.Args == null || job.Args.Count == 0)
		{
			return "No arguments";
		}

		try
		{
			// Arguments are shown as indented JSON; if serialisation throws, the fallback joins
			// each argument's ToString output with commas.
			return JsonSerializer.Serialize(job.Args, new JsonSerializerOptions { WriteIndented = true });
		}
		catch
		{
			return string.Join(", ", job.Args.Select(x => x?.ToString()));
		}
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> Insights()
	{
		var config = await _configurationService.GetConfiguration();
		// The cost-optimiser flag and the geolocation setting decide which insight sections the
		// view can offer.
		var coInUse = _configurationService.GetCOInUse();

		var model = new InsightsViewModel
		{
			IsCostOptimiserEnabled = coInUse,
			GeoLocationEnabled = config.GeoLocationEnabled
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> LatencyReport()
	{
		// A fresh request object serves as the page model, so its filter starts from its defaults
		// with the latency speed then set to 1; rows come later from LatencyReportJson.
		var model = new LatencyReportRequest();
		
		try
		{
			model.Username = User.Identity.Name;
			model.Regions = await _resourcesService.GetRegions();
			model.Accounts = await _amazonCoreService.GetAccounts();
			model.Filter.LatencySpeed = 1;
		}
		catch (Exception e)
		{
			// If loading regions or accounts fails, the error is logged and the page still renders
			// with whatever was filled before the failure.
			this._loggingService.CreateErrorLog("Error fetching CloudWatch latency for all workspaces " + e.Message,
				"ReportController", "LatencyReport", LoggingSeverity.Critical, e);
		}

		return View(model);
	}
	
	[HttpPost]
	public async Task<IActionResult> LatencyReportJson(LatencyReportRequest request)
	{
		// As with the cost estimator grid, the username is always taken from the signed-in
		// identity before the report service runs.
		request.Username = User.Identity.Name;
		var result = await _reportService.GetLatencyReport(request);
		return Ok(result);
	}

	public async Task<IActionResult> LocationReport(string countryCode)
	{
		List<IpLocationCacheDto> locationsData;

		// A null or empty country code selects data for every location; any other value narrows
		// both the location list and the region summary to that country.
		if (string.IsNullOrEmpty(countryCode))
		{
			locationsData = await this._userService.GetLocationCacheData();
		}
		else
		{
			locationsData = await this._userService.GetCountryCacheData(countryCode);
		}
			
		List<LocationRegionTotal> regionTotals;

		if (string.IsNullOrEmpty(countryCode))
		{
			regionTotals = await this._userService.GetLocationSummaryCount();
		}
		else
		{
			regionTotals = await this._userService.GetCountrySummaryCount(countryCode);
		}

		var model = new LocationReportViewModel
		{
			CountryCode = countryCode,
			Locations = locationsData,
			RegionSummary = regionTotals
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> Logs(LoggingSeverity? logType)
	{
		var model = new LogsViewModel()
		{
			FromDate = DateTime.Today.AddDays(-1),
			ToDate = DateTime.Now,
			LogType = logType
		};
		
		// The dropdown lists are loaded for the same default window shown on the page, so the
		// initial user and event-type choices match the first grid range.
		var filterRequest = new LogDataRequest
		{
			Filter = new LogDataFilterRequest()
			{
				FromDate = model.FromDate,
				ToDate = model.ToDate
			}
		};

		model.Users = await _auditService.GetIniatedByUsers(filterRequest);
		model.EventTypes = await _auditService.GetEventTypes(filterRequest);

		ViewBag.LogType = logType.ToString();

		return View(model);
	}

	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> DownloadLogs(LogDataRequest request)
	{
		var appVersion = Models.Helpers.AppInfo.Version;
		// Log records are fetched with a synchronous call using the posted range, and the app
		// version is put into the file name.
		var logRecords = _loggingService.FetchLogsForRange(request);

		var csvStream = CsvHelper.ConvertToCsvStream(logRecords);
		var fileName = $"Logs-{appVersion}-{DateTime.Now:yyyyMMddHHmm}.csv";

		return File(csvStream, "text/csv", fileName);
	}

	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> EventLogUsersDropdown(LogDataRequest request)
	{
		var users = await _auditService.GetIniatedByUsers(request);
		return PartialView(users);
	}
	
	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> EventLogEventTypesDropdown(LogDataRequest request)
	{
		var eventTypes = await _auditService.GetEventTypes(request);
		return PartialView(eventTypes);
	}

	[HttpPost]
	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<IActionResult> LogsJson(LogDataRequest request)
	{
		var logs = await _auditService.GetFilteredOrderedLogList(request);
		return Ok(logs);
	}

	[Authorize(Policy = "Permissions.Configuration.Logging")]
	public async Task<string> GetLog(int id)
	{
		var log = await _auditService.GetLog(id);

		// Returns plain text instead of a view; a missing log or one with no stored exception text
		// gives a fixed message.
		if (log == null || string.IsNullOrEmpty(log.DecompressedException))
		{
			return "No exception stored";
		}

		return log.DecompressedException;
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> AdDisabled()
	{
		var username = User.Identity.Name;

		var model = new OrphanedViewModel()
		{
			Workspaces = await _workspaceService.GetAdDisabledWorkspaces(username)
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> Orphaned()
	{
		var username = User.Identity.Name;

		// Uses OrphanedViewModel, the same model as AdDisabled, but fills it from the orphaned
		// workspace query for the signed-in user.
		var model = new OrphanedViewModel()
		{
			Workspaces = await _workspaceService.GetOrphanedWorkspaces(username)
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> Overprovisioned()
	{
		var model = new WorkspacePerformanceViewModel()
		{
			Workspaces = await this._workspaceService.GetOverprovisioned()
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> HighResourceUsage(string directoryId)
	{
		var directories = await _resourcesService.GetDirectories(false);

		// When no directory is given, the first directory returned is used; if there are no
		// directories, the ID stays null and is passed on as null.
		if (string.IsNullOrEmpty(directoryId))
		{
			directoryId = directories.Select(x => x.DirectoryId).FirstOrDefault();
		}

		var model = new HighResourceUsageViewModel()
		{
			CpuResults = await this._reportService.GetTopCpuProcessesAsync(directoryId, DateTime.Now, DateTime.Now),
			MemResults = await this._reportService.GetTopMemProcessesAsync(directoryId, DateTime.Now, DateTime.Now),
			DirectoryId = directoryId,
			AvailableDirectories = directories,
			
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> ProcessBreakdown(string processName, string directoryId, string computeType)
	{
		var model = new ProcessBreakdownViewModel()
		{
			ProcessName = processName,
			DirectoryId = directoryId,
			ComputeType = computeType,
			Results = await this._reportService.GetProcessBreakdown(processName, directoryId, computeType)
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> Recommendations()
	{
        var model = new RecommendationsViewModel();

		try
		{
			// If loading fails, the error is logged and the view renders with DirectoryWorkspaces
			// left unset.
			model.DirectoryWorkspaces = await _workspaceService.GetWorkspaceWithAlerts(10, -10);
		}
		catch (Exception e)
		{
			this._loggingService.CreateErrorLog("Error: " + e.Message, "ReportController",
				"Recommendations", LoggingSeverity.Critical, e);
		}

		return View(model);
	}
	

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> RunningHours()
	{
		var model = new RunningHoursViewModel()
		{
			Workspaces = await this._workspaceService.GetRunningHours(User.Identity.Name)
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> TagReport()
	{
		var previewModel = new TagReportViewModel
		{
			TagNames = await this._workspaceService.TagNames(),
			Workspaces = await this._workspaceService.GetWorkspaceWithTags()
		};

		return View(previewModel);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> Underprovisioned()
	{
		var model = new WorkspacePerformanceViewModel
		{
			Workspaces = await _workspaceService.GetUnderprovisioned()
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> UnusedWorkspaces(int days)
	{
		// The day count from the query is passed through without a range check and echoed back in
		// the model for display.
		var workspaces = await _workspaceService.UnusedWorkspaces(days, User.Identity.Name);

		var model = new UnusedWorkspacesViewModel()
		{
			Days = days,
			Workspaces = workspaces
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> UsageAnalyser()
	{
		var config = await _configurationService.GetConfiguration();
		var analyser = await this._costOptimiserService.AnalyserSummary();
		// DryRun starts false and is set to true only when the cost-optimiser setting is off,
		// mirroring CostSummary.
		var coInUse = _configurationService.GetCOInUse();

		var model = new UsageAnalyserViewModel
		{
			DryRun = false,
			Hours = analyser.Hours,
			Recommendations = analyser.Recommendations
		};

		// If Cost Optimiser is not in use, set DryRun to true
		if (!coInUse)
		{
			model.DryRun = true;
		}

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> UserActivity()
	{
		var model = new UserActivityViewModel()
		{
			Usernames = await _userService.GetActivityUsers()
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> UserActivityBreakdown(string username, DateTime date, bool disableDate = false)
	{
		var userActivities = await _userService.GetUserActivityData(username, date);
		var stats = await _userService.GetStatData(username, date);

		// An end time is passed only when the requested day is today, so the processor gets the
		// current moment for today and null for any other day.
		var endDate = date.Date == DateTime.Today
			? (DateTime?)DateTime.Now
			: null;

		var viewModel = new UserActivityBreakdownViewModel()
		{
			Metrics =  Helpers.UserActivityProcessor.ProcessData(date, userActivities, stats, endDate),
			Date = date,
			Username = username,
			DisableDate = disableDate
		};

		return PartialView(viewModel);
	}

	[HttpPost]
	public async Task<IActionResult> UserActivityJson(UserActivityDataRequest request)
	{
		var data = await _userService.GetFilteredOrderedUserActivityList(request);

		return Ok(data);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> WorkspaceProvisioning(DateTime? date)
	{
		// Any date in the month gives the same report, because the date is moved to day 1 before
		// both service calls.
		date ??= DateTime.Today;
		var reportDate = new DateTime(date.Value.Year, date.Value.Month, 1);
		var provisionLogs = await this._reportService.GetWorkspaceProvisionLogs(reportDate);
		var workspaceEstate = await _reportService.GetWorkspaceEstateHistory(reportDate);
		
		var model = new WorkspaceProvisioningViewModel
		{
			Date = reportDate,
			Month = reportDate.ToString("MMMM", System.Globalization.CultureInfo.CurrentCulture),
			Raw = provisionLogs,
			Summary = this.GetProvisionLogSummary(provisionLogs, reportDate),
		};

		// The estate history is sent to the view as JSON, with each date formatted as a short date
		// string in the current culture and InactiveMorethanNdays exposed under the name
		// UnusedWorkspaces.
		ViewBag.EstateHistoryJson = System.Text.Json.JsonSerializer.Serialize(
			workspaceEstate.Select(x => new
			{
				Date = x.Date.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
				TotalWorkspaces = x.TotalWorkspaces,
				StandByWorkspaces = x.StandByWorkspaces,
				NotConnectedWorkspaces = x.NotConnectedWorkspaces,
				UnusedWorkspaces = x.InactiveMorethanNdays
			}));
		
		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> WorkspaceQuotas()
	{
		var model = new WorkspaceQuotasViewModel()
		{
			Quotas = await _amazonServiceFactory.AmazonWorkspaceUpdateService.GetWorkspaceLimits()
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> Workspaces(ViewModels.Workspaces.IndexViewModel model)
	{
		var customSettings = await _configurationService.GetCustomSettings();

		model.IsMmr = await this.IsMRR();
		model.ShowUsername = customSettings.DisplayUsername;
		model.ShowDisplayName = customSettings.DisplayRealName;

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> WorkspacesLowDiskSpace()
	{
		var config = await _configurationService.GetCustomSettings();
		// A null low-disk threshold setting falls back to 15.
		var threshold = config.VolumeAvailabilityThreshold ?? 15;

		var workspaces = await _workspaceService.GetWorkspacesLowDiskVolume(threshold);

		var model = new WorkspacesLowDiskVolumeViewModel()
		{
			Workspaces = workspaces
		};

		return View(model);
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	private List<DayChange> GetProvisionLogSummary(List<WorkspaceProvisionLog> logs, DateTime reportDate)
	{
		var summary = new List<DayChange>();

		var createdList = new List<string>();
		var deletedList = new List<string>();

		var lastDay = DateTime.DaysInMonth(reportDate.Year, reportDate.Month);
		for (var day = 1; day <= lastDay; day++)
		{
			var created = 0;
			var deleted = 0;

			var workingDate = new DateTime(reportDate.Year, reportDate.Month, day);

			// Only logs whose date falls on the current day are considered, so an entry dated
			// outside the month is never counted.
			var logItems = logs
				.Where(x => x.LogDate.Date == workingDate)
				.OrderBy(x => x.LogDate)
				.ToList();

			foreach (var logItem in logItems)
			{
				// Collects every entry for the same workspace on that day, so each log item is
				// judged together with the others for its workspace.
				var list = logItems
					.Where(x => x.LogDate is { Year: var year } y && year == reportDate.Year &&
					            y.Month == reportDate.Month &&
					            y.Date.Day == day && x.WorkspaceId == logItem.WorkspaceId)
					.OrderBy(x => x.LogDate)
					.ToList();

				var remainder = list.Count % 2;

				// With an even number of entries above one, an item counts only when the
				// workspace's first entry has Creation set. Created then Deleted on one day
				// therefore gives one created and one deleted, while Deleted then Created gives
				// nothing.
				if (list.Count > 1 && remainder == 0)
				{
					if (list.FirstOrDefault().Creation && logItem.Action == WorkspaceHistoryAction.Created)
					{
						created++;
						createdList.Add(logItem.WorkspaceId);
					}

					if (list.FirstOrDefault().Creation && logItem.Action == WorkspaceHistoryAction.Deleted)
					{
						deleted++;
						deletedList.Add(logItem.WorkspaceId);
					}
				}
				else if (list.Count > 1 && list.Count % 2 != 0)
				{
					if (list.LastOrDefault().Creation)
					{
						created++;
						createdList.Add(logItem.WorkspaceId);
					}
					else
					{
						deleted++;
						deletedList.Add(logItem.WorkspaceId);
					}
				}
				else if (logItem.Action == WorkspaceHistoryAction.Deleted)
				{
					deleted++;
					deletedList.Add(logItem.WorkspaceId);
				}
				else if (logItem.Action == WorkspaceHistoryAction.Created)
				{
					created++;
					createdList.Add(logItem.WorkspaceId);
				}
			}

			var dayChange = new DayChange
			{
				Date = workingDate,
				Created = created,
				Deleted = deleted
			};

			summary.Add(dayChange);
		}

		return summary;
	}

	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> WorkspacesNoEmail()
	{
		var customSettings = await _configurationService.GetCustomSettings();
        var workspaces = await this._workspaceService.GetWorkspacesNoEmail();

		var model = new WorkspaceNoEmailViewModel
		{
			Workspaces = workspaces
		};

		return View(model);
	}
	
	public async Task<IActionResult> RateThrottling(DateTime? reportDate)
	{
		// The given date, or today, is passed to the hourly report exactly as it is, without being
		// moved to the first of the month.
		var startOfMonth = reportDate ?? DateTime.Today;
		
		var model = new RateThrottlingViewModel
		{
			ReportDate = startOfMonth,
			Report = await _reportService.GetRateExceededHourlyReport(startOfMonth)
		};

		return View(model);
	}
	
	[Authorize(Policy = "Permissions.Navigation.Reports")]
	public async Task<IActionResult> StandByOverview()
	{
		// The stand-by overview data from the report service goes straight into the model with no
		// further processing.
		var model = new StandByOverviewViewModel
		{
			StandByOverviews = await _reportService.GetStandByOverviewData()
		};

		return View(model);
	}
}
