/*
 * Drives the Report controller's actions against a test database of its own and checks the HTML
 * they render and the CSV they export. ReportViewFactory deletes that database before the host
 * starts, so rows from an earlier run do not carry over. Each test writes its rows through a
 * context from the program's IDbContextFactory and disposes it, so the rows are saved before any
 * action runs. Actions are then called through Render, which renders the view as the Admin user in
 * the SuperAdmin role, or through Export, which calls the action directly and reads the returned
 * stream. All tests share one factory, so their rows pile up in the same database.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.Enums;
using Models.Filtering;
using WSM.Controllers;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

/// <summary>
/// Gives the report tests their own database name, apart from the one the resource tests use.
/// </summary>
public class ReportViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_reports";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The context is short-lived and disposed before base.ConfigureWebHost, so the program is
        // configured over a database that no longer exists.
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            // EnsureDeleted returns without error when the database is absent, so a first run
            // works too.
            db.Database.EnsureDeleted();
        }

        base.ConfigureWebHost(builder);
    }
}

/// <summary>
/// The Report controller's pages, rendered from their actions over data the tests put in, and its
/// CSV exports opened with the rows put in.
/// </summary>
public class ReportViewTests : IClassFixture<ReportViewFactory>
{
    // The program seeds this SuperAdmin, whom the workspace role filter lets see every workspace.
    private const string Admin = "superadmin@portal.example";
    /// <summary>
    /// Account and Region are shared by the workspaces, bundle, image and configuration rows, so
    /// rows written in different places carry the same ids.
    /// </summary>
    private const string Account = "123456789012";
    private const string Region = "eu-west-1";
    private readonly ReportViewFactory _factory;

    public ReportViewTests(ReportViewFactory factory) => _factory = factory;

    /// <summary>
    /// Every call gives a new context that the caller must dispose; the tests use await using so
    /// writes are done before rendering.
    /// </summary>
    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>
    /// The action name picks the view to render, and call invokes the controller method whose
    /// result is rendered.
    /// </summary>
    private Task<string> Render(string action, Func<ReportController, Task<IActionResult>> call) =>
        ViewRendering.RenderAsync<ReportController>(_factory.Services, action, call, Admin, "SuperAdmin");

    /// <summary>
    /// Builds the controller from a fresh DI scope and fails the test unless the action returns a
    /// FileStreamResult typed text/csv; the whole body comes back as one string.
    /// </summary>
    private async Task<string> Export(Func<ReportController, Task<IActionResult>> call)
    {
        using var scope = _factory.Services.CreateScope();
        var controller = ActivatorUtilities.CreateInstance<ReportController>(scope.ServiceProvider);
        // Only a Name claim is set, with no role claim.
        controller.ControllerContext = new ControllerContext { HttpContext = new Microsoft.AspNetCore.Http.DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(
                new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, Admin) }, "Test"))
        } };
        // Assert.IsType both checks the result type and returns it cast.
        var file = Assert.IsType<FileStreamResult>(await call(controller));
        Assert.Equal("text/csv", file.ContentType);
        // Reads from the stream's current position to its end.
        return await new StreamReader(file.FileStream).ReadToEndAsync();
    }

    // The portal's configuration, which the configured program always holds.
    private async Task EnsureConfigured()
    {
        await using var db = await Db();
        // Adds the row only when the table is empty, so calling this more than once leaves a
        // single configuration.
        if (!await db.PortalConfiguration.AnyAsync())
        {
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP",
                Region = Region, AccountId = Account, WorkSpaces = true, Reboot = true, UserRestore = true, GeoLocationEnabled = true
            });
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// ComputerName is the id upper-cased plus "-PC", so "ws-rep-hot" gives "WS-REP-HOT-PC";
    /// DirectoryId and BundleId match the DirectoryAccount, Bundle and Image rows the first test
    /// writes, and CreateDate is ninety days back.
    /// </summary>
    private static DirectoryWorkspace Workspace(string id, string user) => new()
    {
        WorkSpId = id, ComputerName = id.ToUpperInvariant() + "-PC", Username = user, GivenName = "Ada", Surname = "Report",
        Account = Account, Region = Region, DirectoryId = "d-views10a", BundleId = "wsb-views10a", ComputeTypeName = "STANDARD",
        RunningMode = "AUTO_STOP", State = "AVAILABLE", Updatetime = DateTime.Now, CreateDate = DateTime.Today.AddDays(-90)
    };

    [Fact]
    public async Task WorkspaceReportsListTheWorkspacesPutIn()
    {
        await using (var db = await Db())
        {
            // hot carries every flag the reports are checked for: orphaned, AD disabled, 41.5
            // uptime, 12 alerts, a PERFORMANCE change and a last connect 60 days ago.
            var hot = Workspace("ws-rep-hot", "hot.user");
            hot.Orphaned = true;
            hot.ADEnabled = false;
            hot.Uptime = 41.5;
            hot.AlertCount = 12;
            hot.AP = 93;
            hot.ChangeTypeTo = "PERFORMANCE";
            hot.AutoChangeAlertTime = DateTime.Now;
            hot.LastConnect = DateTime.Today.AddDays(-60);
            var cold = Workspace("ws-rep-cold", "cold.user");
            // cold has a negative alert count, an e-mail and a connect today, so it is expected on
            // Overprovisioned and kept out of the unused and no-e-mail lists.
            cold.AlertCount = -7;
            cold.Email = "cold@portal.example";
            cold.LastConnect = DateTime.Today;
            db.DirectoryWorkspaces.AddRange(hot, cold);
            db.DirectoryAccounts.Add(new DirectoryAccount { DirectoryId = "d-views10a", Domain = "corp.example", Account = "svc", Password = "x", NetBios = "CORP", ADIntegrated = true });
            db.Bundles.Add(new Bundle { AccountId = Account, BundleId = "wsb-views10a", Name = "Views Bundle", ImageId = "wsi-views10a", Region = Region, UpdateTime = DateTime.Now });
            db.Images.Add(new Image { Account = Account, ImageId = "wsi-views10a", Name = "Views Image", Region = Region });
            await db.SaveChangesAsync();
        }

        Assert.Contains("ws-rep-hot", await Render("Orphaned", c => c.Orphaned()));
        Assert.Contains("ws-rep-hot", await Render("AdDisabled", c => c.AdDisabled()));
        Assert.Contains("41.5", await Render("RunningHours", c => c.RunningHours()));
        var under = await Render("Underprovisioned", c => c.Underprovisioned());
        Assert.Contains("ws-rep-hot", under);
        Assert.Contains("PERFORMANCE", under);
        var over = await Render("Overprovisioned", c => c.Overprovisioned());
        Assert.Contains("ws-rep-cold", over);
        Assert.DoesNotContain("ws-rep-hot", over);
        Assert.Contains("ws-rep-hot", await Render("Recommendations", c => c.Recommendations()));
        // With 30 days, hot's last connect 60 days back is listed and cold's today is not; the 30
        // must also come back as the input's value.
        var unused = await Render("UnusedWorkspaces", c => c.UnusedWorkspaces(30));
        Assert.Contains("ws-rep-hot", unused);
        Assert.DoesNotContain("ws-rep-cold", unused);
        Assert.Contains("value=\"30\"", unused);
        var noEmail = await Render("WorkspacesNoEmail", c => c.WorkspacesNoEmail());
        Assert.Contains("ws-rep-hot", noEmail);
        Assert.DoesNotContain("ws-rep-cold", noEmail);
        Assert.Contains("ws-rep-cold", await Render("TagReport", c => c.TagReport()));
        var bundles = await Render("BundleOverview", c => c.BundleOverview());
        Assert.Contains("Views Bundle", bundles);
        // The overview must link to BundleImage with the account in the query string.
        Assert.Contains("href=\"/Report/BundleImage?Account=", bundles);
        Assert.Contains("ws-rep-cold", await Render("BundleImage", c => c.BundleImage(new WSM.ViewModels.Reports.BundleImageViewModel { Account = Account, Region = Region, Directory = "d-views10a", BundleId = "wsb-views10a" })));
        // Only the page's data path is checked here, not any rows.
        Assert.Contains("/Workspaces/JsonWorkspaceData", await Render("Workspaces", c => c.Workspaces(new WSM.ViewModels.Workspaces.IndexViewModel())));

        // The tag export is expected to hold the workspace ids.
        Assert.Contains("ws-rep-hot", await Export(c => c.GenerateWorkSpaceTags()));
    }

    [Fact]
    public async Task LogPagesShowTheLogsPutInAndTheDownloadHoldsThem()
    {
        await using (var db = await Db())
        {
            // LogSource takes its type's default value.
            db.WsmLogs.Add(new WsmLog { EventName = "Views10a Event", EventBy = "auditor@portal.example", Message = "audited row", Severity = LoggingSeverity.Information, LogDateTime = DateTime.Now, LogSource = default });
            await db.SaveChangesAsync();
        }

        var audit = await Render("AuditLog", c => c.AuditLog());
        Assert.Contains("/Report/AuditLogJson", audit);
        // The date input must hold today's date in yyyy-MM-dd form.
        Assert.Contains($"value=\"{DateTime.Today:yyyy-MM-dd}\"", audit);
        Assert.Contains("/Report/ErrorLogJson", await Render("ErrorLog", c => c.ErrorLog()));
        var logs = await Render("Logs", c => c.Logs(null));
        Assert.Contains("<option value=\"auditor@portal.example\">", logs);
        Assert.Contains("<option value=\"Views10a Event\">", logs);

        // The filter runs from yesterday to today at midnight; the two dropdowns and the download
        // all use it.
        var filter = new LogDataRequest { Filter = new LogDataFilterRequest { FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today } };
        Assert.Contains("auditor@portal.example", await Render("EventLogUsersDropdown", c => c.EventLogUsersDropdown(filter)));
        Assert.Contains("Views10a Event", await Render("EventLogEventTypesDropdown", c => c.EventLogEventTypesDropdown(filter)));
        Assert.Contains("audited row", await Export(c => c.DownloadLogs(filter)));
    }

    [Fact]
    public async Task UserActivityPagesShowTheActivityAndTheExportsHoldIt()
    {
        await using (var db = await Db())
        {
            // The activity is dated five minutes ago.
            db.Activities.Add(new WorkspaceActivity { Username = "active.user", Activity = "Connected", ComputeTypeName = "STANDARD", ActivityTime = DateTime.Now.AddMinutes(-5) });
            await db.SaveChangesAsync();
        }

        var page = await Render("UserActivity", c => c.UserActivity());
        Assert.Contains("<option value=\"active.user\">", page);
        Assert.Contains("/Report/GenerateUserActivityExport?username=active.user", page);
        var breakdown = await Render("UserActivityBreakdown", c => c.UserActivityBreakdown("active.user", DateTime.Today));
        Assert.Contains("active.user", breakdown);
        // The breakdown must come back with no html element, as a fragment rather than a full
        // page.
        Assert.DoesNotContain("<html", breakdown);

        Assert.Contains("active.user", await Export(c => c.GenerateUserActivityExport("active.user")));
        Assert.Contains("Connected", await Export(c => c.GenerateUserActivityExport7Days()));
    }

    [Fact]
    public async Task CostAndUsageReportsShowTheFiguresPutIn()
    {
        // The configuration row is written before the cost pages are rendered.
        await EnsureConfigured();
        // The first day of the current month at midnight, used both for the summary row's Year and
        // Month and for the drilldown.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await using (var db = await Db())
        {
            // The summaries are listed only once some hours have been fetched.
            db.Hours.Add(new Hours { WorkspaceID = "ws-rep-hours", AccountId = Account, Region = Region, BundleType = "STANDARD", DateFetched = DateTime.Today, InitialMode = "AUTO_STOP", NewMode = "ALWAYS_ON", ChangeReported = "views10a change" });
            db.CostSummaries.Add(new CostSummary { Year = month.Year, Month = month.Month, WorkSpaces = 4321, ActualCost = 987.65m, Message = "views10a month" });
            db.RateExceededLogs.Add(new RateExceededLog { TimeStamp = DateTime.Today.AddHours(9), Account = Account, Region = Region, Exceeded = true, ServiceName = "WorkSpaces", MethodName = "DescribeViews10a" });
            await db.SaveChangesAsync();
        }

        var summary = await Render("CostSummary", c => c.CostSummary(new WSM.ViewModels.Reports.CostSummaryViewModel()));
        Assert.Contains("4321", summary);
        Assert.Contains("views10a month", summary);
        // The drilldown must also come back without an html element.
        Assert.DoesNotContain("<html", await Render("CostSummaryDrilldownRegion", c => c.CostSummaryDrilldownRegion(month, Region)));
        Assert.Contains("DescribeViews10a", await Render("RateThrottling", c => c.RateThrottling(DateTime.Today)));
        var insights = await Render("Insights", c => c.Insights());
        Assert.Contains("href=\"/Report/RunningHours\"", insights);
        Assert.Contains("href=\"/Report/LocationReport\"", insights);
        Assert.Contains("/Report/CostEstimatorJson", await Render("CostEstimator", c => c.CostEstimator()));
        Assert.Contains("Billable Hours", await Render("UsageAnalyser", c => c.UsageAnalyser()));
        Assert.Contains("/Report/LatencyReportJson", await Render("LatencyReport", c => c.LatencyReport()));
    }

    /// <summary>
    /// Puts in no rows and checks only headings, links and tables that these pages render in any
    /// case.
    /// </summary>
    [Fact]
    public async Task RemainingReportPagesRender()
    {
        Assert.Contains("/Report/ClientOverviewData", await Render("ClientOverview", c => c.ClientOverview()));
        Assert.Contains("<table", await Render("ClientOverviewData", c => c.ClientOverviewData()));
        Assert.Contains("<table", await Render("ClientOverviewDetails", c => c.ClientOverviewDetails(Account, "WorkSpaces", "Windows", "5.0")));
        Assert.Contains("Cost Optimiser Issues", await Render("CostOptimizerIssues", c => c.CostOptimizerIssues()));
        Assert.Contains("Stand-by Overview", await Render("StandByOverview", c => c.StandByOverview()));
        Assert.Contains("Low Disk Space", await Render("WorkspacesLowDiskSpace", c => c.WorkspacesLowDiskSpace()));
        Assert.Contains("chrome.exe", await Render("ProcessBreakdown", c => c.ProcessBreakdown("chrome.exe", "d-views10a", "STANDARD")));
        Assert.Contains("Location Report", await Render("LocationReport", c => c.LocationReport(null)));
        // HangfireJobs returns its result synchronously, so it is wrapped in Task.FromResult to
        // fit Render.
        Assert.Contains("Enqueued Jobs", await Render("HangfireJobs", c => Task.FromResult(c.HangfireJobs())));
        Assert.Contains("Computer Objects", await Render("ComputeObjectsNoWorkspace", c => c.ComputeObjectsNoWorkspace(false)));
    }
}
