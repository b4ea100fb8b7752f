/*
 * Serves the Amazon WorkSpaces Applications pages: a dashboard, a session history, live sessions,
 * fleet visualiser JSON, per-session detail partials, pricing and monthly fleet usage. Most
 * actions pass their input to WorkSpacesApplicationsService and render its result. The per-session
 * partials first call ResolveSession with either a stored numeric id or a live session id plus
 * account and region, and return 404 when nothing resolves. The fleet visualiser endpoints check
 * input with ValidFleetRequest and turn FleetVisualiserLimitException into a 422 response. The
 * usage pages query the AppStream service directly, using month or hour windows that are computed
 * here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Filtering;
using Services;
using Services.AmazonWsm;
using WSM.Helpers;
using WSM.ViewModels.AppStream;

namespace WSM.Controllers;

/// <summary>Presentation reporting for Amazon WorkSpaces Applications (AppStream 2.0).</summary>
[Authorize(Policy = "Permissions.Navigation.WorkspacesApplications")]
public class WorkSpacesApplicationsController : WsmController
{
    private readonly WorkSpacesApplicationsService _applications;
    private readonly IAmazonCloudWatchService _cloudWatch;
    private readonly IConfigurationService _configuration;
    private readonly IAmazonAppStreamService _appStream;
    private readonly IResourcesService _resources;
    private readonly IAmazonCoreService _core;

    /// <summary>
    /// Only the configuration service comes from the shared bundle; the other dependencies are
    /// injected individually.
    /// </summary>
    public WorkSpacesApplicationsController(
        IServiceBundle bundle,
        WorkSpacesApplicationsService applications,
        IAmazonCloudWatchService cloudWatch,
        IAmazonAppStreamService appStream,
        IResourcesService resources,
        IAmazonCoreService core)
        : base(bundle)
    {
        (_applications, _cloudWatch, _configuration, _appStream, _resources, _core) =
            (applications, cloudWatch, bundle.ConfigurationService, appStream, resources, core);
    }

    public async Task<IActionResult> Index(CancellationToken ct)
    {
        // The three service calls are awaited one after another. The popular-applications panel
        // always covers a fixed 7-day window.
        return View(new ApplicationsDashboard
        {
            Inventory = await _applications.Inventory(ct),
            Costs = await _applications.GetCostsAsync(ct),
            ApplicationUsage = await _applications.PopularApplications(7, ct: ct),
        });
    }

    public async Task<IActionResult> Sessions(int days = 7, int page = 1,
        string? search = null, string? account = null, string? region = null, string? fleet = null, string? userId = null,
        CancellationToken ct = default)
    {
        var model = await _applications.GetHistoryAsync(days, page, search, account, region, fleet, userId, ct);
        // Popular applications are queried with the filter values read back from the returned
        // history model, not the raw parameters, so the usage panel uses the same filters the
        // history model reports.
        model.ApplicationUsage = await _applications.PopularApplications(model.Days, model.Search, model.Account,
            model.Region, model.Fleet, model.UserId, ct);
        return View(model);
    }

    public async Task<IActionResult> Live(CancellationToken ct) =>
        View(await _applications.Live(ct));

    public async Task<IActionResult> FleetVisualiser(CancellationToken ct) =>
        View(await _applications.Inventory(ct));

    /// <summary>
    /// NoStore and Location None tell browsers and proxies not to cache, so each poll of node data
    /// reaches the service.
    /// </summary>
    [HttpGet]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> FleetNodes(string account, string region, string fleet, int minutes = 60,
        CancellationToken ct = default)
    {
        // Invalid input is rejected with 400 before any service call is made.
        if (!ValidFleetRequest(account, region, fleet, minutes)) { return BadRequest(); }
        try
        {
            return Ok(await _applications.FleetNodes(account, region, fleet, minutes, ct));
        }
        catch (FleetVisualiserLimitException ex)
        {
            // A visualiser limit becomes 422 with the exception message in an error property, so
            // the client can show why no nodes came back.
            return UnprocessableEntity(new { error = ex.Message });
        }
    }

    [HttpGet]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> FleetNodeDetails(string account, string region, string fleet, string instanceId,
        int minutes = 60, CancellationToken ct = default)
    {
        // Besides the shared fleet checks, instanceId must be non-blank and at most 150
        // characters.
        if (!ValidFleetRequest(account, region, fleet, minutes) ||
            string.IsNullOrWhiteSpace(instanceId) || instanceId.Length > 150) { return BadRequest(); }
        try
        {
            var details = await _applications.FleetNodeDetails(account, region, fleet, instanceId, minutes, ct);
            // A null result from the service means the instance was not found and maps to 404.
            return details is not null ? Ok(details) : NotFound();
        }
        catch (FleetVisualiserLimitException ex)
        {
            return UnprocessableEntity(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Account and region allow at most 50 characters and fleet at most 150. Minutes must be
    /// exactly 15, 60 or 240; a request with minutes=30 fails and gets 400.
    /// </summary>
    private static bool ValidFleetRequest(string account, string region, string fleet, int minutes) =>
        !string.IsNullOrWhiteSpace(account) && account.Length <= 50 &&
        !string.IsNullOrWhiteSpace(region) && region.Length <= 50 &&
        !string.IsNullOrWhiteSpace(fleet) && fleet.Length <= 150 &&
        minutes is 15 or 60 or 240;

    /// <summary>
    /// Post-redirect-get for the search box. Only search and days are passed to Sessions. Search is
    /// trimmed and a null search stays null. Any days value other than 7, 14 or 30 becomes 7; for
    /// example, days=90 redirects with days=7.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult SearchSessions(string? search, int days = 7) =>
        RedirectToAction(nameof(Sessions), new
        {
            search = search?.Trim(),
            days = days is 7 or 14 or 30 ? days : 7
        });

    /// <summary>Detail markup for one user's session, delivered by the list modal.</summary>
    public async Task<IActionResult> UserDetails(string userId, int days = 7, int page = 1,
        string? account = null, string? region = null, int? id = null, string? liveSessionId = null,
        CancellationToken ct = default)
    {
        // A user id is required, because the history below is filtered by it.
        if (string.IsNullOrWhiteSpace(userId)) { return BadRequest(); }
        // The history is filtered by user, account and region only. Search and fleet are passed as
        // null.
        var history = await _applications.GetHistoryAsync(days, page, null, account, region, null, userId, ct);
        // If the caller named a session by id or live id, that session is resolved. Otherwise the
        // first session on the current history page is selected, which is null when the page is
        // empty.
        var selected = id is not null || !string.IsNullOrEmpty(liveSessionId)
            ? await _applications.ResolveSession(id, liveSessionId, account, region, ct)
            : history.Sessions.FirstOrDefault();
        // A session the caller named explicitly must resolve, or the result is 404. The default
        // case with empty history still renders, with no session selected.
        if (id is not null || !string.IsNullOrEmpty(liveSessionId))
        {
            if (selected is null) { return NotFound(); }
        }
        if (selected is not null)
        {
            // The selected session must belong to userId. It must also match account and region
            // wherever those filters are non-empty; because && binds tighter than ||, each filter
            // check applies only when its filter is given.
            if (selected.UserId != userId ||
                !string.IsNullOrEmpty(account) && selected.Account != account ||
                !string.IsNullOrEmpty(region) && selected.Region != region) { return NotFound(); }
        }
        // SessionsWithCrashes is computed only for the session ids on the current history page.
        return PartialView("_UserDetails", new ApplicationsUserDetails
        {
            History = history, Selected = selected, LiveSessionId = liveSessionId,
            SessionsWithCrashes = await _applications.SessionsWithCrashes(
                history.Sessions.Select(s => s.Id), ct),
        });
    }

    public async Task<IActionResult> Stats(int? id, string? liveSessionId, string? account, string? region,
        CancellationToken ct)
    {
        var session = await _applications.ResolveSession(id, liveSessionId, account, region, ct);
        if (session is null) { return NotFound(); }
        var stats = await _applications.Stats(session, ct);
        return PartialView("_SessionStats", stats);
    }

    /// <summary>Record-derived connection timeline for a selected session.</summary>
    public async Task<IActionResult> Activity(int? id, string? liveSessionId, string? account, string? region,
        int page = 1, CancellationToken ct = default)
    {
        var session = await _applications.ResolveSession(id, liveSessionId, account, region, ct);
        // The route values are set before the 404 check and hold the request's own values, not the
        // resolved session's.
        ViewData["ActivityRoute"] = new { id, liveSessionId, account, region };
        if (session is null) { return NotFound(); }
        var activity = await _applications.Activity(session, page, ct);
        // The timeline is built from the activity page after the service returns it, so it covers
        // only that page.
        activity.Timeline = ApplicationsActivityTimeline.Build(activity);
        return PartialView("_SessionActivity", activity);
    }

    public async Task<IActionResult> ApplicationUsage(int? id, string? liveSessionId, string? account, string? region,
        int page = 1, CancellationToken ct = default)
    {
        var session = await _applications.ResolveSession(id, liveSessionId, account, region, ct);
        if (session is null) { return NotFound(); }
        // A resolved session whose account or region differs from a non-empty request filter is
        // treated as not found.
        if (!string.IsNullOrEmpty(account) && session.Account != account ||
            !string.IsNullOrEmpty(region) && session.Region != region) { return NotFound(); }
        // The route uses the session's own account and region, so follow-up links carry the
        // resolved values even when the request omitted them.
        ViewData["UsageRoute"] = new { id, liveSessionId, account = session.Account, region = session.Region };
        return PartialView("_SessionApplicationUsage",
            await _applications.SessionApplicationUsage(session, page, ct));
    }

    public async Task<IActionResult> Crashes(int? id, string? liveSessionId, string? account, string? region,
        int page = 1, CancellationToken ct = default)
    {
        var session = await _applications.ResolveSession(id, liveSessionId, account, region, ct);
        if (session is null) { return NotFound(); }
        if (!string.IsNullOrEmpty(account) && session.Account != account ||
            !string.IsNullOrEmpty(region) && session.Region != region) { return NotFound(); }
        // As with usage, the crash route carries the resolved session's account and region.
        ViewData["CrashRoute"] = new { id, liveSessionId, account = session.Account, region = session.Region };
        return PartialView("_SessionCrashes", await _applications.GetCrashesAsync(session, page, ct));
    }

    public async Task<IActionResult> Costing(int? id, string? liveSessionId, string? account, string? region,
        int days = 7, CancellationToken ct = default)
    {
        var session = await _applications.ResolveSession(id, liveSessionId, account, region, ct);
        if (session is null) { return NotFound(); }
        // Days is passed to the cost lookup unchanged.
        var cost = await _applications.GetUserCostAsync(session, days, ct);
        return PartialView("_SessionCosting", cost);
    }

    public async Task<IActionResult> Pricing(PricingViewModel model)
    {
        // The model bound from the request is sent back with region and account lists filled in
        // for the filter controls.
        model.Regions = await _resources.GetRegions();
        model.Accounts = await _core.GetAccounts();
        return View(model);
    }

    public async Task<IActionResult> PricingJson(PricingRequest request, CancellationToken ct)
    {
        // An end date on the same day as DateTime.MaxValue is rejected outright.
        if (request.Filter?.DateTo?.Date == DateTime.MaxValue.Date) { return BadRequest(); }
        // Only a start later than the end is refused; equal dates pass.
        if (request.Filter?.DateFrom is { } from && request.Filter.DateTo is { } to && from > to)
        {
            return BadRequest("Start date must precede end date.");
        }
        return Ok(await _applications.GetAppStreamSessionPricing(request, ct));
    }

    public async Task<IActionResult> SessionUsage(
        string fleetName,
        string account,
        string region,
        DateTime? date)
    {
        if (string.IsNullOrWhiteSpace(fleetName) || string.IsNullOrWhiteSpace(account) ||
            string.IsNullOrWhiteSpace(region))
        {
            return BadRequest();
        }

        // A missing date defaults to today. A year before 2000 or any future day gives 400.
        var requestedDate = date ?? DateTime.Today;
        if (requestedDate.Year < 2000 ||
            requestedDate.Year > DateTime.Today.Year || requestedDate.Date > DateTime.Today)
        {
            return BadRequest();
        }

        // Any day in the month is reduced to the first of that month. The history window runs from
        // that instant to one tick before the first of the next month, covering the whole month.
        var start = new DateTime(requestedDate.Year, requestedDate.Month, 1);
        // Only DiscountPercent is read from the portal configuration for this page.
        var config = await _configuration.GetConfigurationProperties(cfg =>
            new PortalConfiguration
            {
                DiscountPercent = cfg.DiscountPercent
            });

        var model = new AppStreamSessionUsageViewModel
        {
            Date = start,
            FleetName = fleetName,
            Account = account,
            Region = region,
            DiscountPercentage = config.DiscountPercent,
            CustomSettings = await _configuration.GetCustomSettings(),
            FleetHistory = await _appStream.GetFleetHistory(fleetName, account, region, start, start.AddMonths(1).AddTicks(-1)),
            FleetUsagePerUser = await _appStream.GetFleetUserSessionUsage(start.Year, start.Month, fleetName, account, region),
        };

        return View(model);
    }

    public async Task<IActionResult> ViewUsageBlock(DateTime blockTime, string fleetName, string account, string region)
    {
        // A default blockTime means none was bound, so it is rejected along with blank
        // identifiers.
        if (blockTime == default || string.IsNullOrWhiteSpace(fleetName) ||
            string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(region))
        {
            return BadRequest();
        }

        // The block spans one hour from blockTime and ends one tick before the next hour.
        var fleetHistory = await _appStream.GetFleetHistory(fleetName, account, region, blockTime, blockTime.AddHours(1).AddTicks(-1));
        return PartialView("ViewUsageBlock", new ViewFleetUsageBlockViewModel { FleetHistory = fleetHistory });
    }

    public async Task<IActionResult> SessionDetails(int id, CancellationToken ct)
    {
        // This page looks up sessions by stored id only; live session ids are not resolved here.
        var session = await _applications.Session(id, ct);
        return session is null ? NotFound() : View(session);
    }

    /// <summary>CloudWatch graph points for a presentation session.</summary>
    public async Task<IActionResult> Metrics(int? id, string? liveSessionId, string? account, string? region,
        CancellationToken ct)
    {
        var session = await _applications.ResolveSession(id, liveSessionId, account, region, ct);
        if (session is null) { return NotFound(); }
        var configuration = await _configuration.GetConfiguration();
        // When CloudWatch is disabled, the action returns 200 with a disabled flag instead of an
        // error, so the client can tell this apart from a missing session.
        if (configuration.DisableCloudWatch) { return Ok(new { disabled = true }); }
        // A session without an instance id has no metrics to query and is reported with a
        // noInstance flag.
        if (string.IsNullOrEmpty(session.InstanceId)) { return Ok(new { noInstance = true }); }
        // GetSessionMetricsAsync takes no token, so cancellation is checked once just before the
        // CloudWatch call.
        ct.ThrowIfCancellationRequested();
        // Account and FleetName use the null-forgiving operator, and the metrics day is the date
        // part of the session start time.
        var graphs = await _cloudWatch.GetSessionMetricsAsync(session.Account!, session.Region,
            session.FleetName!, session.InstanceId, session.SessionId, session.StartTime.Date);
        // Each graph becomes an object with a name and its points as xValue/yValue pairs for the
        // client charts.
        return Ok(graphs.Select(s => new
        {
            name = s.Name,
            points = s.Points.Select(p => new { xValue = p.XValue, yValue = p.YValue }),
        }));
    }
}
