using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using AwsStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.Dto;
using Services;
using WSM.Controllers;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

/// <summary>
/// Uses its own database name, so its rows never mix with those of other factories.
/// </summary>
public class PortalPagesViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_portal";

    /// <summary>
    /// Dropping the database first, before the base configuration, means each fixture run starts
    /// empty.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            db.Database.EnsureDeleted();
        }

        base.ConfigureWebHost(builder);
    }
}

/// <summary>
/// Layout, sign-in, setup, self-service home, status, database health and the admin dashboard,
/// rendered from their actions (or requested through the program) over data the tests put in.
/// </summary>
[Collection("AWS stand-in")]
public class PortalPagesViewTests : IClassFixture<PortalPagesViewFactory>
{
    /// <summary>
    /// The status test expects this exact id inside the AccountRegionStatus URL.
    /// </summary>
    private const string Account = "123456789012";
    private const string Region = "eu-west-1";
    private readonly PortalPagesViewFactory _factory;

    public PortalPagesViewTests(PortalPagesViewFactory factory) => _factory = factory;

    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>
    /// Reboot and UserRestore are switched on here for the home page's WorkSpace actions. The setup
    /// test deletes the configuration and then calls this method again to turn an unconfigured
    /// portal back into a configured one.
    /// </summary>
    private async Task EnsureConfigured()
    {
        await using var db = await Db();
        if (!await db.PortalConfiguration.AnyAsync())
        {
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP",
                Region = Region, AccountId = Account, WorkSpaces = true, Reboot = true, UserRestore = true
            });
        }
        // The account and region are checked by key, not by whether the table is empty, so rows
        // added by other tests do not skip these inserts.
        if (!await db.AWSAccounts.AnyAsync(x => x.AccountId == Account))
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, MasterAccount = true });
        if (!await db.Regions.AnyAsync(x => x.SystemName == Region))
            db.Regions.Add(new global::Models.Region { SystemName = Region, RegionName = "Europe (Ireland)" });
        await db.SaveChangesAsync();
    }

    private static string AwsState() =>
        "{\"Accounts\":{\"" + Account + "\":{\"Regions\":{\"" + Region + "\":{" +
        "\"WorkspaceDirectories\":[{\"DirectoryId\":\"d-home\",\"DirectoryName\":\"corp.home\",\"State\":\"REGISTERED\",\"SubnetIds\":[\"subnet-1\"]}]," +
        "\"WorkspaceBundles\":[{\"BundleId\":\"wsb-std\",\"Owner\":\"AMAZON\",\"ComputeType\":{\"Name\":\"STANDARD\"}}]," +
        "\"Workspaces\":[{\"WorkspaceId\":\"ws-home0001\",\"DirectoryId\":\"d-home\",\"UserName\":\"tester\",\"ComputerName\":\"HOME-PC1\",\"State\":\"AVAILABLE\"," +
        "\"BundleId\":\"wsb-std\",\"IpAddress\":\"10.0.0.5\",\"WorkspaceProperties\":{\"RunningMode\":\"AUTO_STOP\",\"ComputeTypeName\":\"STANDARD\"}}]}}}}}";

    /// <summary>
    /// Signs in a user with the id given (the pages that read the user's roles or tiles need one).
    /// </summary>
    private static T SignedIn<T>(T controller, Guid userId) where T : Controller
    {
        // Replaces the user on the controller's existing HttpContext, so the controller must
        // already have one. The name matches the e-mail on ws-home0001 and the username tag on the
        // tester's EC2 instances.
        controller.ControllerContext.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, "tester@portal.example"), new Claim(ClaimTypes.NameIdentifier, userId.ToString())], "Test"));
        return controller;
    }

    [Fact]
    public async Task SetupWizardAndItsStepsRenderTheDatabaseAndConfigurationState()
    {
        // Removing every configuration row puts the setup pages in their unconfigured state;
        // EnsureConfigured restores a row later in the test.
        await using (var db = await Db())
        {
            db.PortalConfiguration.RemoveRange(db.PortalConfiguration);
            await db.SaveChangesAsync();
        }
        var services = _factory.Services;

        // Index is synchronous, so its result is wrapped in a finished task to fit RenderAsync's
        // asynchronous delegate.
        var index = await ViewRendering.RenderAsync<SetupController>(services, "Index", c => Task.FromResult(c.Index()));
        Assert.Contains("data-url=\"/Setup/Database\"", index);
        Assert.Contains("data-url=\"/Setup/CheckConfiguration\"", index);

        var database = await ViewRendering.RenderAsync<SetupController>(services, "Database", c => c.Database());
        Assert.Contains("<td class=\"database-status\">Complete</td>", database);
        // The database step is rendered without the layout, so it contains no html element.
        Assert.DoesNotContain("<html", database);
        Assert.Contains("alert-success", await ViewRendering.RenderAsync<SetupController>(services, "ValidateDatabase", c => c.ValidateDatabase()));

        var configuration = await ViewRendering.RenderAsync<SetupController>(services, "Configuration", c => c.Configuration());
        Assert.Contains("action=\"/Setup/CreateConfiguration\"", configuration);
        Assert.Contains("name=\"Region\" type=\"text\" value=\"eu-west-1\"", configuration);
        Assert.Contains("formaction=\"/Setup/ValidateLicense\"", configuration);
        Assert.Contains("__RequestVerificationToken", configuration);
        Assert.Contains("not configured", await ViewRendering.RenderAsync<SetupController>(services, "CheckConfiguration", c => c.CheckConfiguration()));

        // The program's built-in SuperAdmin does not count: the step asks for the customer's own.
        Assert.Contains("action=\"/Setup/CreateAdminAccount\"", await ViewRendering.RenderAsync<SetupController>(services, "Authentication", c => c.Authentication()));

        // While setup runs anyone may ask for the recycle (IIS is not here, so it fails); once the
        // portal is configured, the anonymous request is refused.
        var anonymous = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        Assert.Equal(HttpStatusCode.InternalServerError, (await anonymous.GetAsync("/Setup/Restart")).StatusCode);
        // The portal becomes configured again, and the same anonymous client is then refused.
        await EnsureConfigured();
        var refused = await anonymous.GetAsync("/Setup/Restart");
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.Contains("AccessDenied", refused.Headers.Location!.ToString());
        // Once a configuration exists, both steps report it instead of offering to create one.
        Assert.Contains("The portal is configured.", await ViewRendering.RenderAsync<SetupController>(services, "CheckConfiguration", c => c.CheckConfiguration()));
        Assert.Contains("configuration has been created", await ViewRendering.RenderAsync<SetupController>(services, "Configuration", c => c.Configuration()));
    }

    [Fact]
    public async Task LicenceInvalidPageRendersInTheLayoutWithTheMenuAndTheSignedInUser()
    {
        // An unreachable licence server leaves the portal in its grace period; once the grace
        // period has run out the check fails, so the page shows.
        await EnsureConfigured();
        await using (var db = await Db())
        {
            var cfg = await db.PortalConfiguration.SingleAsync();
            // A failed check count of 1, together with an expiry one day in the past, puts the
            // portal past its grace period.
            cfg.LicenseCheckFailedCount = 1;
            cfg.ExpiryTime = DateTime.Now.AddDays(-1);
            await db.SaveChangesAsync();
        }
        // Removing the cached licence makes the next check read the changed row instead of a
        // result cached earlier by any test.
        _factory.Services.GetRequiredService<IMemoryCache>().Remove("WSMLicense");

        // The menu links, the user name and the logout form show that the page is rendered inside
        // the full layout.
        var html = await ViewRendering.RenderAsync<LicenseController>(_factory.Services, "Invalid", c => c.Invalid());
        Assert.Contains("Licence Invalid", html);
        Assert.Contains("href=\"/Status\"", html);
        Assert.Contains("href=\"/DatabaseHealth\"", html);
        Assert.Contains("tester@portal.example", html);
        Assert.Contains("action=\"/Identity/Account/Logout\"", html);
    }

    [Fact]
    public async Task HomePagesShowTheUsersWorkSpaceAndMessagesAndTheRebootHourPostReachesTheWorkSpace()
    {
        StandInState.Reset(AwsState());
        await EnsureConfigured();
        await using (var db = await Db())
        {
            // Both rows are added together when the first is missing. ws-home0001 belongs to the
            // signed-in e-mail, and ws-home0002 belongs to another user with reboot hour 2, so the
            // ownership checks below have something to refuse.
            if (!await db.DirectoryWorkspaces.AnyAsync(x => x.WorkSpId == "ws-home0001"))
                db.DirectoryWorkspaces.AddRange(new DirectoryWorkspace
                {
                    WorkSpId = "ws-home0001", Account = Account, Region = Region, DirectoryId = "d-home", Email = "tester@portal.example",
                    Username = "CORP\\tester", ComputerName = "HOME-PC1", State = "AVAILABLE", Updatetime = DateTime.Now
                }, new DirectoryWorkspace
                {
                    WorkSpId = "ws-home0002", Account = Account, Region = Region, DirectoryId = "d-home", Email = "other@portal.example",
                    Username = "CORP\\other", ComputerName = "HOME-PC2", State = "AVAILABLE", Updatetime = DateTime.Now, Reboothour = 2
                });
            await db.SaveChangesAsync();
        }
        var services = _factory.Services;
        var user = Guid.NewGuid();

        var index = await ViewRendering.RenderAsync<HomeController>(services, "Index", c => SignedIn(c, user).Index());
        Assert.Contains("ws-home0001", index);
        Assert.Contains("HOME-PC1", index);
        Assert.Contains("10.0.0.5", index);
        // The WorkSpace's actions post a form with its token; a GET, as a link or an image sends, reaches none.
        Assert.Matches("<form method=\"post\" class=\"d-inline\" action=\"/Home/RestoreWorkspace/ws-home0001\"><button[^>]*>Restore</button><input name=\"__RequestVerificationToken\"", index);
        // A GET to each WorkSpace action must get 405, so these actions only run on POST.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        foreach (var action in new[] { "StopWorkspace", "RebootWorkspace", "RestoreWorkspace", "RebuildWorkspace" })
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync($"/Home/{action}/ws-home0001")).StatusCode);
        Assert.Contains("action=\"/Home/ChangeRebootHour\"", index);

        using (var scope = services.CreateScope())
        {
            // The actions are called directly here, so the controller gets its own scope,
            // HttpContext and action context; SignedIn gives it the same user id as the rendered
            // page.
            var home = ActivatorUtilities.CreateInstance<HomeController>(scope.ServiceProvider);
            home.ControllerContext = new ControllerContext(new ActionContext(new DefaultHttpContext { RequestServices = scope.ServiceProvider },
                new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
            SignedIn(home, user);
            var result = await home.ChangeRebootHour("ws-home0001", 5);
            // The action returns a JsonResult wrapping AjaxResult<bool>, and Data is true when the
            // change succeeded.
            Assert.True(((AjaxResult<bool>)((JsonResult)result).Value!).Data);
            // Another user's WorkSpace is neither changed nor acted on.
            Assert.False(((AjaxResult<bool>)((JsonResult)await home.ChangeRebootHour("ws-home0002", 7)).Value!).Data);
            // Rebuilding another user's WorkSpace redirects to the Error action instead of acting
            // on it.
            Assert.Equal("Error", ((RedirectToActionResult)home.RebuildWorkspace("ws-home0002")).ActionName);
        }
        // Read back through a new context: ws-home0001 now has hour 5, and ws-home0002 still has
        // 2, so the refused call wrote nothing.
        await using (var db = await Db())
        {
            Assert.Equal(5, (await db.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == "ws-home0001")).Reboothour);
            Assert.Equal(2, (await db.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == "ws-home0002")).Reboothour);
        }

        Assert.Contains("Self Service Disabled", await ViewRendering.RenderAsync<HomeController>(services, "SelfServiceDisabled", c => Task.FromResult(c.SelfServiceDisabled())));
        Assert.Contains("<h3>Privacy</h3>", await ViewRendering.RenderAsync<HomeController>(services, "Privacy", c => Task.FromResult(c.Privacy())));
        // The SsoError and Error pages echo the id they are given.
        Assert.Contains("sso-broke-123", await ViewRendering.RenderAsync<HomeController>(services, "SsoError", c => Task.FromResult(c.SsoError("sso-broke-123"))));
        Assert.Contains("boom-456", await ViewRendering.RenderAsync<HomeController>(services, "Error", c => Task.FromResult(c.Error("boom-456"))));
    }

    [Fact]
    public async Task StatusPagesListTheAccountRegionsDirectoriesChecksAndQueues()
    {
        StandInState.Reset(AwsState());
        await EnsureConfigured();
        await using (var db = await Db())
        {
            // d-home gets a directory account with ADIntegrated false, which the directory status
            // page reports as sync disabled.
            if (!await db.DirectoryAccounts.AnyAsync(x => x.DirectoryId == "d-home"))
                db.DirectoryAccounts.Add(new DirectoryAccount { DirectoryId = "d-home", Domain = "corp.home", Account = "svc", Password = "x", NetBios = "CORP", ADIntegrated = false });
            await db.SaveChangesAsync();
        }
        var services = _factory.Services;

        var index = await ViewRendering.RenderAsync<StatusController>(services, "Index", c => c.Index());
        Assert.Contains("corp.home", index);
        // The query string appears HTML-encoded, so the ampersand between account and region is
        // &amp;.
        Assert.Contains("data-url=\"/Status/AccountRegionStatus?account=123456789012&amp;region=eu-west-1\"", index);
        Assert.Contains("directoryId=d-home", index);

        var account = await ViewRendering.RenderAsync<StatusController>(services, "AccountRegionStatus", c => c.AccountRegionStatus(Account, Region));
        Assert.Contains("<td>WorkSpaces</td>", account);
        Assert.Contains("<td>CloudWatch</td>", account);

        var directory = await ViewRendering.RenderAsync<StatusController>(services, "DirectoryRegionStatus", c => c.DirectoryRegionStatus(Account, Region, "d-home", "corp.home"));
        Assert.Contains("Active Directory sync disabled", directory);

        // The name comes from the first registered queue monitor's snapshot, and the ApiQueues
        // page must list it in a table cell.
        var queue = services.GetServices<IQueueMonitor>().First().GetSnapshot().Name;
        Assert.Contains($"<td>{queue}</td>", await ViewRendering.RenderAsync<StatusController>(services, "ApiQueues", c => Task.FromResult(c.ApiQueues())));
    }

    [Fact]
    public async Task DatabaseHealthAndAdminDashboardShowTheirReportsAndTheUsersTiles()
    {
        await EnsureConfigured();
        var user = Guid.NewGuid();
        await using (var db = await Db())
        {
            // A new user id each run, with only the Orphaned and Disconnects tiles on. The
            // dashboard should request exactly those tiles, and Healthy must not appear.
            db.UserTileConfigurations.Add(new UserTileConfiguration { UserId = user.ToString(), Orphaned = true, Disconnects = true });
            // A WorkSpace in state Error makes the dashboard's error count non-zero; the pattern
            // accepts any count whose first digit is not zero.
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace { WorkSpId = "ws-err1", Account = Account, Region = Region, State = "Error", Updatetime = DateTime.Now });
            await db.SaveChangesAsync();
        }
        var services = _factory.Services;

        // Rendered with the SuperAdmin role. The page names the fixture's own database and
        // includes the diagnostics block.
        var health = await ViewRendering.RenderAsync<DatabaseHealthController>(services, "Index", c => c.Index(default), roles: "SuperAdmin");
        Assert.Contains("wsm_test_views_portal", health);
        Assert.Contains("id=\"database-diagnostics\"", health);

        var admin = await ViewRendering.RenderAsync<AdminController>(services, "Index", c => SignedIn(c, user).Index(new WSM.ViewModels.Admin.IndexViewModel()));
        Assert.Contains("data-url=\"/Admin/FetchTile?tile=Orphaned\"", admin);
        Assert.Contains("data-url=\"/Admin/FetchTile?tile=Disconnects\"", admin);
        Assert.DoesNotContain("tile=Healthy", admin);
        Assert.Matches("admin-error-count\">[1-9]", admin);

        // A fetched tile is a fragment without the layout.
        var tile = await ViewRendering.RenderAsync<AdminController>(services, "FetchTile", c => c.FetchTile("Orphaned"));
        Assert.Contains("Orphaned", tile);
        Assert.DoesNotContain("<html", tile);
    }

    [Fact]
    public async Task HomeOffersTheWeekdayStopTimeOnlyForAnInstanceWithASchedule()
    {
        StandInState.Reset(AwsState());
        await EnsureConfigured();
        await using (var db = await Db())
        {
            // The existing CustomSettings row is reused, or a new one is added. WorkspaceEc2 is
            // switched on so the home page lists the user's EC2 instances.
            var custom = await db.CustomSettings.FirstOrDefaultAsync() ?? db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 7 }).Entity;
            custom.WorkspaceEc2 = true;
            // Three instances: a scheduled one and an unscheduled one tagged with the tester's
            // name, and one for another user, which the Forbid check below uses.
            var schedule = new Ec2Schedule { InstanceId = "i-0home18sched", TimeZoneId = "Europe/London", WeekdayStop = new TimeSpan(18, 30, 0) };
            db.Ec2Instances.Add(new Ec2Instance { InstanceId = "i-0home18sched", ComputerName = "EC2-18S", State = "running", Ec2Schedule = schedule,
                Ec2Tags = [new Ec2InstanceTag { Key = "username", Value = "tester@portal.example" }] });
            db.Ec2Instances.Add(new Ec2Instance { InstanceId = "i-0home18none", ComputerName = "EC2-18N", State = "running",
                Ec2Tags = [new Ec2InstanceTag { Key = "username", Value = "tester@portal.example" }] });
            db.Ec2Instances.Add(new Ec2Instance { InstanceId = "i-0home18else", ComputerName = "EC2-18E", State = "running",
                Ec2Tags = [new Ec2InstanceTag { Key = "username", Value = "other@portal.example" }] });
            // Free space is available divided by total: root 50 of 200 gives 25, and user 300 of
            // 400 gives 75, matching FreeC and FreeD below.
            db.Stats.Add(new Stat { InstanceId = "i-0home18none", Updatetime = DateTime.Now, RootTotal = 200, RootAvailable = 50, UserTotal = 400, UserAvailable = 300 });
            await db.SaveChangesAsync();
        }

        var index = await ViewRendering.RenderAsync<HomeController>(_factory.Services, "Index", c => SignedIn(c, Guid.NewGuid()).Index());
        using (var scope = _factory.Services.CreateScope())
        {
            var home = ActivatorUtilities.CreateInstance<HomeController>(scope.ServiceProvider);
            home.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider } };
            // The model is read from the ViewResult of a second, directly called Index, so the
            // computed free space can be checked without parsing HTML.
            var model = (WSM.ViewModels.Home.IndexViewModel)((ViewResult)await SignedIn(home, Guid.NewGuid()).Index()).Model!;
            var mine = model.MyEc2WorkSpaces.Single(x => x.Instance.InstanceId == "i-0home18none");
            Assert.Equal(((decimal?)25m, (decimal?)75m), (mine.FreeC, mine.FreeD));
            // Another user's instance keeps its schedule.
            Assert.IsType<ForbidResult>(await home.UpdateWeekdayStopTime("i-0home18else", new TimeSpan(17, 0, 0)));
        }

        // The unscheduled instance is still listed, even though it gets no stop-time form.
        Assert.Contains("i-0home18none", index);
        // Only one update form appears, which shows that the unscheduled instance is offered none.
        Assert.Single(Regex.Matches(index, "action=\"/Home/UpdateWeekdayStopTime\""));
        // The form for the scheduled instance is filled in from its WeekdayStop of 18:30.
        Assert.Matches("name=\"instanceId\" value=\"i-0home18sched\" />\\s*<input type=\"time\" name=\"weekdayStop\" value=\"18:30\"", index);
    }

    [Fact]
    public async Task AdminLicensesTileShowsTheConfigurationsLicenceFigures()
    {
        await EnsureConfigured();
        var user = Guid.NewGuid();
        await using (var db = await Db())
        {
            // The user turns the Licenses tile on, and the configuration's licence count is set to
            // 18250.
            db.UserTileConfigurations.Add(new UserTileConfiguration { UserId = user.ToString(), Licenses = true });
            (await db.PortalConfiguration.SingleAsync()).LicenseCount = 18250;
            await db.SaveChangesAsync();
        }

        var admin = await ViewRendering.RenderAsync<AdminController>(_factory.Services, "Index", c => SignedIn(c, user).Index(new WSM.ViewModels.Admin.IndexViewModel()));

        // The licences tile is not fetched through a FetchTile URL; its count is rendered in the
        // dashboard itself.
        Assert.DoesNotContain("tile=Licenses", admin);
        Assert.Contains(">18250<", admin);
    }

    [Fact]
    public async Task LoginPageSignsInThroughTheUnifiedLoginServiceWithTheRightPasswordOnly()
    {
        await EnsureConfigured();
        using (var scope = _factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
            // The user is created only when missing, and a failed creation reports Identity's
            // error descriptions.
            if (await users.FindByNameAsync("login8@portal.example") == null)
            {
                var created = await users.CreateAsync(new WsmUser { UserName = "login8@portal.example", Email = "login8@portal.example", FirstName = "Lee", LastName = "Gin" }, "Right-Pass1!");
                Assert.True(created.Succeeded, string.Join(", ", created.Errors.Select(e => e.Description)));
            }
        }

        // Gets the login page first for its antiforgery token; the same client carries the
        // antiforgery cookie from that GET into the POST.
        async Task<HttpResponseMessage> Login(HttpClient client, string password)
        {
            var page = await client.GetStringAsync("/Identity/Account/Login");
            var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            Assert.NotEmpty(token);
            return await client.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Input.Username"] = "login8@portal.example", ["Input.Password"] = password, ["__RequestVerificationToken"] = token,
            }));
        }

        // Separate clients keep the cookies of the refused and accepted attempts apart.
        using var wrong = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var refused = await Login(wrong, "Wrong-Pass1!");
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("Invalid login attempt.", await refused.Content.ReadAsStringAsync());
        // A wrong password returns the page again with 200 and an error, and sets no identity
        // cookie.
        Assert.DoesNotContain(refused.Headers.TryGetValues("Set-Cookie", out var c1) ? c1 : [], v => v.StartsWith(".AspNetCore.Identity.Application="));

        using var right = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var accepted = await Login(right, "Right-Pass1!");
        // The right password redirects to the root and sets the identity application cookie.
        Assert.Equal(HttpStatusCode.Redirect, accepted.StatusCode);
        Assert.Equal("/", accepted.Headers.Location?.OriginalString);
        Assert.Contains(accepted.Headers.GetValues("Set-Cookie"), v => v.StartsWith(".AspNetCore.Identity.Application="));

        // Signed in, the layout shows the user and the sign-out form posts back to the Logout page.
        var signedIn = await right.GetStringAsync("/Identity/Account/AccessDenied");
        Assert.Contains("login8@portal.example", signedIn);
        // The token from the signed-in page lets the Logout post pass antiforgery validation.
        var token = Regex.Match(signedIn, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var logout = await right.PostAsync("/Identity/Account/Logout", new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));
        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        // After signing out, the Register page can be loaded.
        Assert.Contains("Register", await right.GetStringAsync("/Identity/Account/Register"));
    }
}
