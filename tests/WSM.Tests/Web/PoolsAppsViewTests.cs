/*
 * Renders pages of the pools, web portal, EC2, anomaly, AppStream and applications controllers
 * straight from their actions, and checks the HTML or JSON for values each test inserted. Data
 * comes only from this fixture's database, which the class's tests share. So each test first
 * empties the tables it uses with ClearAsync, then inserts rows one at a time with AddAsync. Each
 * insert gets its own context, so later rows can refer to ids generated for earlier ones.
 * ConfigureAsync adds the portal configuration once, and Render turns an action's result into a
 * string.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.AnomalyDetection;
using Models.Filtering;
using WSM.Controllers;

namespace WSM.Tests.Web;

/// <summary>
/// This fixture only names its database; the tests clear the tables they use themselves rather than
/// dropping the database.
/// </summary>
public class PoolsAppsViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_pools_apps";
}

/// <summary>
/// Pages of the pools, applications, AppStream, web portal, EC2 and anomaly controllers, each rendered
/// from its action with data the test put in.
/// </summary>
public class PoolsAppsViewTests : IClassFixture<PoolsAppsViewFactory>
{
    private readonly PoolsAppsViewFactory _factory;

    public PoolsAppsViewTests(PoolsAppsViewFactory factory) => _factory = factory;

    /// <summary>Empties the given tables of this test's own database, so each run starts from the rows it puts in.</summary>
    private async Task ClearAsync(params Type[] types)
    {
        // Each entity type's mapped table name is looked up in the EF model, and all its rows are
        // deleted with raw SQL. The name is quoted so Postgres keeps its case. The ! assumes the
        // type is mapped. Types are deleted in the order given, and callers list dependent rows
        // first, for example processes and sessions before pools.
        var contexts = _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>();
        await using var db = await contexts.CreateDbContextAsync();
        foreach (var type in types)
        {
            var table = db.Model.FindEntityType(type)!;
            await db.Database.ExecuteSqlRawAsync($"DELETE FROM \"{table.GetTableName()}\"");
        }
    }

    /// <summary>The portal configuration row the actions read (the discount percentage).</summary>
    private async Task ConfigureAsync()
    {
        var contexts = _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>();
        await using var db = await contexts.CreateDbContextAsync();
        // ClearAsync is never given PortalConfiguration, so the first row inserted here, with
        // DiscountPercent 7, stays for every later test.
        if (!await db.PortalConfiguration.AnyAsync())
        {
            db.PortalConfiguration.Add(new PortalConfiguration { Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example",
                NetBiosName = "CORP", Region = "eu-west-1", AccountId = "111122223333", WorkSpaces = true, DiscountPercent = 7 });
            await db.SaveChangesAsync();
        }
    }

    private async Task<T> AddAsync<T>(T item) where T : class
    {
        var contexts = _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>();
        await using var db = await contexts.CreateDbContextAsync();
        // After SaveChangesAsync the same object is returned, so the next AddAsync call can read a
        // key the database generated from it.
        db.Add(item);
        await db.SaveChangesAsync();
        return item;
    }

    /// <summary>
    /// Fixes the factory's services so each call names only the action and how to invoke it on the
    /// controller.
    /// </summary>
    private Task<string> Render<TController>(string action, Func<TController, Task<IActionResult>> call) where TController : Controller =>
        ViewRendering.RenderAsync<TController>(_factory.Services, action, call);

    [Fact]
    public async Task PoolUsersListAndEditRenderAndThePostReachesTheTable()
    {
        await ClearAsync(typeof(WorkspacesPoolUser));
        var user = await AddAsync(new WorkspacesPoolUser { Username = "pooluser-7781", Firstname = "Ada", Surname = "Lovelace", Firm = "FirmPool7781" });

        var list = await Render<WorkspacesPoolsController>("Users", c => c.Users());
        Assert.Contains("pooluser-7781", list);
        Assert.Contains("FirmPool7781", list);

        var edit = await Render<WorkspacesPoolsController>("EditUser", c => c.EditUser(user.Id));
        Assert.Contains("value=\"Lovelace\"", edit);

        // This call uses the POST overload with a view model, unlike the id overload above; it
        // changes Surname to Byron, which is then read back from a new context.
        await Render<WorkspacesPoolsController>("EditUser", c => c.EditUser(new WSM.ViewModels.WorkspacePool.EditUserViewModel
        {
            Id = user.Id, Firstname = "Ada", Surname = "Byron", Firm = "FirmPool7781"
        }));
        var contexts = _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>();
        await using var db = await contexts.CreateDbContextAsync();
        Assert.Equal("Byron", (await db.WorkspacesPoolUser.SingleAsync(u => u.Id == user.Id)).Surname);
    }

    [Fact]
    public async Task PoolPagesRenderThePoolsSessionsHistoryAndProcesses()
    {
        // Custom settings are cleared and re-added, and the portal configuration is ensured,
        // before any pool page renders.
        await ClearAsync(typeof(WorkSpaceProcess), typeof(WorkspacePoolSessionInfo), typeof(WorkSpacePoolHistory), typeof(WorkSpacePool), typeof(CustomSettings));
        await AddAsync(new CustomSettings { PasswordExpiryDays = 90, TenantId = "" });
        await ConfigureAsync();
        var now = DateTime.Now;
        var pool = await AddAsync(new WorkSpacePool { Account = "111122223333", Region = "eu-west-1", PoolId = "wspool-v10b", PoolName = "PoolV10b", State = "RUNNING",
            CreatedAt = now.AddDays(-30), LastUpdated = now, ActiveUserSessions = 3 });
        // The history row is placed at 09:00 on the first of this month, the hour ViewUsageBlock
        // is asked for below. Its State text, HIST-V10B, is the marker both usage pages must show.
        var hour = new DateTime(now.Year, now.Month, 1, 9, 0, 0);
        await AddAsync(new WorkSpacePoolHistory { PoolId = pool.Id, Date = hour, State = "HIST-V10B", ActiveUserSessions = 4, ActualUserSessions = 2, MaxUserDurationInSeconds = 3600 });
        // The session and the process share instance i-v10bpool and user pooler-v10b, the keys the
        // process and instance pages are called with. The process is dated today at 08:00 to fall
        // on now.Date.
        await AddAsync(new WorkspacePoolSessionInfo { Account = pool.Account, Region = pool.Region, PoolId = pool.Id, AwsPoolId = pool.PoolId, SessionId = "sess-v10b",
            InstanceId = "i-v10bpool", UserId = "pooler-v10b", CreationDate = now.AddHours(-2), StartTime = now.AddHours(-2), ExpirationTime = now.AddHours(6), DurationHours = 2, ConnectionState = "CONNECTED" });
        await AddAsync(new WorkSpaceProcess { InstanceId = "i-v10bpool", Username = "pooler-v10b", ProcessName = "excel-v10b.exe", ProcessorUsage = 12, MemoryUsage = 2048, ProcessCount = 1, CreatedDate = now.Date.AddHours(8) });

        var index = await Render<WorkspacesPoolsController>("Index", c => c.Index(null, 80));
        Assert.Contains("PoolV10b", index);

        Assert.Contains("PoolV10b", await Render<WorkspacesPoolsController>("PoolAlerts", c => c.PoolAlerts(pool.Id)));
        Assert.Contains("HIST-V10B", await Render<WorkspacesPoolsController>("SessionUsage", c => c.SessionUsage(pool.Id, null)));
        Assert.Contains("HIST-V10B", await Render<WorkspacesPoolsController>("ViewUsageBlock", c => c.ViewUsageBlock(hour, pool.Id)));
        Assert.Contains("wspool-v10b", await Render<WorkspacesPoolsController>("ViewPoolLogs", c => c.ViewPoolLogs(pool.Id)));
        Assert.Contains("excel-v10b.exe", await Render<WorkspacesPoolsController>("ProcessInformation", c => c.ProcessInformation("i-v10bpool", "pooler-v10b", now.Date)));
        Assert.Contains("excel-v10b.exe", await Render<WorkspacesPoolsController>("ProcessGraph", c => c.ProcessGraph("i-v10bpool", "pooler-v10b", "excel-v10b.exe", null)));
        Assert.Contains("pooler-v10b", await Render<WorkspacesPoolsController>("ViewWorkSpaceByInstance", c => c.ViewWorkSpaceByInstance("i-v10bpool", "pooler-v10b")));
        // No rows are added for TestStoppedInstanceHours; the test only checks that it renders a
        // table.
        Assert.Contains("table", await Render<WorkspacesPoolsController>("TestStoppedInstanceHours", c => c.TestStoppedInstanceHours()));
    }

    [Fact]
    public async Task WebPortalPagesRenderPortalsUsersAndLogs()
    {
        await ClearAsync(typeof(WorkspacesWebLog), typeof(WorkspacesWebPortal), typeof(WorkspacesWebUser));
        // The log row refers to the portal by both Id and Arn, and to the user by both Id and
        // name, as the log pages join on them.
        var portal = await AddAsync(new WorkspacesWebPortal { DisplayName = "PortalV10b", Status = "ACTIVE", Arn = "arn:portal/v10b", AwsAccount = "111122223333", Region = "eu-west-1" });
        var user = await AddAsync(new WorkspacesWebUser { Username = "webuser-v10b", Firstname = "Grace", Surname = "Hopper" });
        await AddAsync(new WorkspacesWebLog { Timestamp = DateTime.Now.AddHours(-1), EventType = "Visit", Title = "Intranet", Url = "https://intranet.v10b.example/",
            UserName = "webuser-v10b", PortalArn = portal.Arn, PortalId = portal.Id, PortalUserId = user.Id });

        // The Arn must appear in a cell of its own. LogReport and Index get a default
        // DashboardViewModel and must still list the hour-old log.
        Assert.Contains("<td>arn:portal/v10b</td>", await Render<WorkspacesWebController>("Portals", c => c.Portals()));
        Assert.Contains("webuser-v10b", await Render<WorkspacesWebController>("Users", c => c.Users()));
        Assert.Contains("value=\"Hopper\"", await Render<WorkspacesWebController>("EditUser", c => c.EditUser(user.Id)));
        Assert.Contains("intranet.v10b.example", await Render<WorkspacesWebController>("LogReport", c => c.LogReport(new WSM.ViewModels.WorkspaceWeb.DashboardViewModel())));
        var index = await Render<WorkspacesWebController>("Index", c => c.Index(new WSM.ViewModels.WorkspaceWeb.DashboardViewModel()));
        Assert.Contains("PortalV10b", index);
        Assert.Contains("intranet.v10b.example", index);
    }

    [Fact]
    public async Task PoolSessionUsageListsEachUsersHoursAndPrice()
    {
        await ClearAsync(typeof(WorkspacePoolSessionInfo), typeof(WorkSpacePoolHistory), typeof(WorkSpacePool), typeof(CustomSettings));
        await AddAsync(new CustomSettings { PasswordExpiryDays = 90, TenantId = "" });
        await ConfigureAsync();
        // The month is fixed so that the price's EffectiveDate, the pool dates and both sessions
        // fall in the month SessionUsage is asked for.
        var month = new DateTime(2025, 3, 1);
        var pool = await AddAsync(new WorkSpacePool { Account = "111122223333", Region = "eu-west-1", PoolId = "wspool-u19", PoolName = "PoolU19", State = "RUNNING", CreatedAt = month, LastUpdated = month });
        // The price's BundleName equals the pool's name, and each session refers to it through
        // WorkspacePriceId.
        var price = await AddAsync(new WorkSpacePrice { Region = "eu-west-1", BundleName = "PoolU19", PricePerUnit = 0.40m, EffectiveDate = month });
        // The two sessions of 1.5 and 1.0 hours belong to one user. They add to 2.50 hours, and at
        // 0.40 per unit that costs 1.00; both are shown with two decimals in the expected row.
        foreach (var hours in new[] { 1.5, 1.0 })
            await AddAsync(new WorkspacePoolSessionInfo { Account = pool.Account, Region = pool.Region, PoolId = pool.Id, AwsPoolId = pool.PoolId, SessionId = "sess-u19-" + hours,
                UserId = "pooler-u19", CreationDate = month.AddDays(9), StartTime = month.AddDays(9), ExpirationTime = month.AddDays(10), DurationHours = hours, WorkspacePriceId = price.Id });

        // 2.5 hours at 0.40 for the one user; no "User Fee" row, so no RDS price.
        Assert.Contains("<td>pooler-u19</td><td>2.50</td><td>1.00</td><td>0.00</td>", await Render<WorkspacesPoolsController>("SessionUsage", c => c.SessionUsage(pool.Id, month)));
    }

    [Fact]
    public async Task Ec2PagesRenderTheInstanceItsScheduleAndDetails()
    {
        await ClearAsync(typeof(Ec2Instance), typeof(Ec2Schedule), typeof(Ec2InstanceType));
        // The schedule is saved first so the instance can point at it through Ec2ScheduleId. Its
        // WeekdayStart of 7 hours 30 minutes must show in the form as 07:30.
        var schedule = await AddAsync(new Ec2Schedule { InstanceId = "i-0v10bec2", Enabled = true, TimeZoneId = "Europe/London", WeekdayStart = new TimeSpan(7, 30, 0), Notes = "NotesV10b" });
        await AddAsync(new Ec2InstanceType { FriendlyName = "SmallV10b", InstanceType = "t3.small", Enabled = true });
        await AddAsync(new Ec2Instance { InstanceId = "i-0v10bec2", Name = "Ec2V10b", ComputerName = "EC2V10B", InstanceType = "t3.small", State = "running",
            Account = "111122223333", Region = "eu-west-1", LaunchTime = DateTime.Now.AddDays(-1), Ec2ScheduleId = schedule.Id });

        Assert.Contains("Ec2V10b", await Render<Ec2Controller>("Index", c => c.Index(1, 25, null)));
        // The GET action can't run on Linux (AmazonEc2Service.GetEc2Schedule converts TimeZoneInfo.Local.Id as a
        // Windows id), so its view is rendered with the schedule it would pass.
        var edit = await Render<Ec2Controller>("EditSchedule", c => Task.FromResult<IActionResult>(c.PartialView("EditSchedule", schedule)));
        Assert.Contains("NotesV10b", edit);
        Assert.Contains("value=\"07:30\"", edit);
        // ViewInstanceDetails must show the instance's computer name. EditInstanceModal must list
        // the enabled instance type added above by its friendly name.
        Assert.Contains("EC2V10B", await Render<Ec2Controller>("ViewInstanceDetails", c => c.ViewInstanceDetails("i-0v10bec2")));
        Assert.Contains("SmallV10b", await Render<Ec2Controller>("EditInstanceModal", c => c.EditInstanceModal("i-0v10bec2")));
    }

    [Fact]
    public async Task AnomalyPagesRenderAlertsAndSuppressors()
    {
        await ClearAsync(typeof(AnomalyAlert), typeof(AnomalySuppressor));
        // The alert and the suppressor share instance WSV10BANOM, which AnomolyWorkspace is called
        // with; the suppressor is on a different metric from the alert.
        await AddAsync(new AnomalyAlert { InstanceId = "WSV10BANOM", Username = "anomuser-v10b", Metric = "cpu_v10b", Severity = 2, DetectedUtc = DateTime.Today.AddHours(1), Score = 3.5m });
        await AddAsync(new AnomalySuppressor { Metric = "ram_v10b", InstanceId = "WSV10BANOM", Active = true, CreatedUtc = DateTime.UtcNow, Note = "SuppressV10b" });

        Assert.Contains("cpu_v10b", await Render<AnomalyDetectionController>("Index", c => c.Index(new WSM.ViewModels.AnomalyDetection.AnomalyIndexViewModel())));
        Assert.Contains("cpu_v10b", await Render<AnomalyDetectionController>("AnomolyWorkspace", c => c.AnomolyWorkspace("WSV10BANOM")));
        Assert.Contains("SuppressV10b", await Render<AnomalyDetectionController>("Suppressors", c => c.Suppressors()));
    }

    [Fact]
    public async Task AppStreamAndApplicationsPagesRenderSessionsAndFleetHistory()
    {
        // AWSAccount is cleared and then one account is added, so AliasV10b is the only alias the
        // Sessions and Pricing pages can show.
        await ClearAsync(typeof(AppStreamSession), typeof(FleetUsage), typeof(AWSAccount));
        await ConfigureAsync();
        var now = DateTime.UtcNow;
        await AddAsync(new AWSAccount { AccountId = "444455556666", AliasName = "AliasV10b", AppStream = true });
        var session = await AddAsync(new AppStreamSession { Account = "444455556666", Region = "eu-west-1", SessionId = "as-sess-v10b", FleetName = "FleetV10b", StackName = "StackV10b",
            InstanceId = "i-v10bapps", InstanceType = "stream.standard.small", UserId = "appuser-v10b", StartTime = now.AddHours(-1), ExpirationTime = now.AddHours(5),
            CreationDate = now.AddHours(-1), DurationHours = 1, ConnectionState = "CONNECTED" });
        // The two fleet usage samples are half an hour apart, from 08:00 today. The chart must
        // list each measure in time order, for example In Use 1 then 2 with categories 08:00 and
        // 08:30. The first sample leaves Available unset, so it shows as 0.
        var block = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);
        await AddAsync(new FleetUsage { AccountId = "444455556666", Region = "eu-west-1", FleetName = "FleetV10b", Image = "ImageV10b", Date = block, Desired = 2, Running = 2, InUse = 1 });
        await AddAsync(new FleetUsage { AccountId = "444455556666", Region = "eu-west-1", FleetName = "FleetV10b", Image = "ImageV10b", Date = block.AddMinutes(30), Desired = 4, Running = 3, InUse = 2, Available = 1 });

        Assert.Contains("FleetV10b", await Render<AppStreamController>("SessionUsage", c => c.SessionUsage("FleetV10b", "444455556666", "eu-west-1", null)));
        // The session usage page's script draws elementBlock with options once the partial is in its dialog.
        var usageBlock = await Render<AppStreamController>("ViewUsageBlock", c => c.ViewUsageBlock(block, "FleetV10b"));
        Assert.Contains("ImageV10b", usageBlock);
        Assert.Contains("var elementBlock = document.getElementById('kt_apexcharts_block')", usageBlock);
        Assert.Contains("<div id=\"kt_apexcharts_block\"", usageBlock);
        foreach (var series in new[] { "{ name: \"In Use\", data: [1,2] }", "{ name: \"Available\", data: [0,1] }", "{ name: \"Running\", data: [2,3] }",
                     "{ name: \"Desired\", data: [2,4] }", "categories: [\"08:00\",\"08:30\"]" })
            Assert.Contains(series, usageBlock);
        Assert.Contains("AliasV10b", await Render<AppStreamController>("Sessions", c => c.Sessions(new WSM.ViewModels.AppStream.UsersConnectedViewModel())));
        Assert.Contains("AliasV10b", await Render<AppStreamController>("Pricing", c => c.Pricing(new WSM.ViewModels.AppStream.PricingViewModel())));

        // The applications controller reads the same session and fleet rows. Activity and
        // ApplicationUsage get no rows of their own and are only checked for the words events and
        // applications.
        Assert.Contains("appuser-v10b", await Render<WorkSpacesApplicationsController>("Sessions", c => c.Sessions(ct: default)));
        Assert.Contains("StackV10b", await Render<WorkSpacesApplicationsController>("SessionDetails", c => c.SessionDetails(session.Id, default)));
        Assert.Contains("FleetV10b", await Render<WorkSpacesApplicationsController>("UserDetails", c => c.UserDetails("appuser-v10b")));
        Assert.Contains("ImageV10b", await Render<WorkSpacesApplicationsController>("SessionUsage", c => c.SessionUsage("FleetV10b", "444455556666", "eu-west-1", null)));
        Assert.Contains("ImageV10b", await Render<WorkSpacesApplicationsController>("ViewUsageBlock", c => c.ViewUsageBlock(block, "FleetV10b", "444455556666", "eu-west-1")));
        Assert.Contains("AliasV10b", await Render<WorkSpacesApplicationsController>("Pricing", c => c.Pricing(new WSM.ViewModels.AppStream.PricingViewModel())));
        Assert.Contains("events", await Render<WorkSpacesApplicationsController>("Activity", c => c.Activity(session.Id, null, null, null)));
        Assert.Contains("applications", await Render<WorkSpacesApplicationsController>("ApplicationUsage", c => c.ApplicationUsage(session.Id, null, null, null)));
    }

    [Fact]
    public async Task ApplicationsPricingGroupsPricedSessionsByApplication()
    {
        // Both sessions are priced, but only as-app-u19 is linked to an application through
        // AppStreamApp's user_session_id. Grouping by Apps must therefore give a group named after
        // that application and an Unassigned group for the other session.
        await ClearAsync(typeof(AppStreamApp), typeof(AppStreamSession));
        var price = await AddAsync(new AppStreamPrice { Sku = "SKUU19", RateCode = "RC", Region = "eu-west-1", Description = "d", InstanceType = "stream.standard.small", UsageType = "u",
            Unit = "Hrs", Operation = "o", LicenseModel = "l", FleetType = "ON_DEMAND", PreInstalledApps = "p", TermType = "OnDemand", PricePerUnitUsd = 2m });
        foreach (var id in new[] { "as-app-u19", "as-none-u19" })
            await AddAsync(new AppStreamSession { Account = "444455556666", Region = "eu-west-1", SessionId = id, FleetName = "FleetU19", StackName = "StackU19", InstanceType = "stream.standard.small",
                UserId = "appuser-u19", StartTime = DateTime.UtcNow, ExpirationTime = DateTime.UtcNow, CreationDate = DateTime.UtcNow, DurationHours = 1.5, PriceId = price.Id });
        await AddAsync(new AppStreamApp { user_session_id = "as-app-u19", application_name = "ExcelU19" });

        // PricingJson's result is rendered to a string and searched for its groupBy values; the
        // request asks for page 1 of up to 20 rows.
        var json = await Render<WorkSpacesApplicationsController>("PricingJson", c => c.PricingJson(new PricingRequest
            { Filter = new PricingFilterRequest { GroupBy = PricingGroupBy.Apps }, PageNumber = 1, RecordsDisplayed = 20 }, default));
        Assert.Contains("\"groupBy\":\"ExcelU19\"", json);
        Assert.Contains("\"groupBy\":\"Unassigned\"", json);
    }
}
