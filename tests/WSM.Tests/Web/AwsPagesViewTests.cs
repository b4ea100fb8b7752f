/*
 * Renders the AppStream, WorkSpaces Applications, pool and EC2 pages to HTML by running their
 * controller actions through ViewRendering, over a program started on a freshly dropped database.
 * AWS answers come from state that StandInState.Reset loads from JSON. The $$ raw string keeps
 * single braces as literal JSON and interpolates only the doubled ones. Each test adds the
 * configuration rows it lacks, resets the AWS state, stores the rows it needs, and asserts on text
 * in the rendered HTML. One HTTP check confirms that the fleet start and stop actions refuse GET.
 */
using System.Net;
using AwsStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using WSM.Controllers;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

/// <summary>
/// Drops this class's database before the base setup runs. Nothing is seeded here; the tests add
/// what they need.
/// </summary>
public class AwsPagesViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_aws_pages";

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
/// The AppStream, Applications, pool and EC2 pages whose actions read AWS, rendered from their
/// actions over the AWS stand-in (one master account, so the clients use the default credentials)
/// and the rows the tests put in.
/// </summary>
[Collection("AWS stand-in")]
public class AwsPagesViewTests : IClassFixture<AwsPagesViewFactory>
{
    /// <summary>
    /// One account ties together the portal configuration, the AWSAccount row and the AWS state, so
    /// the clients resolve to the one configured account.
    /// </summary>
    private const string Account = "303030303030";
    private const string Region = "eu-west-1";
    /// <summary>
    /// Dates the AWS sessions and metric points; the graph test asks for the same day.
    /// </summary>
    private const string Day = "2025-01-06";
    private readonly AwsPagesViewFactory _factory;

    public AwsPagesViewTests(AwsPagesViewFactory factory) => _factory = factory;

    /// <summary>
    /// A fresh context from the program's container; callers dispose it.
    /// </summary>
    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>The account (AppStream on, master), its region, the portal configuration and custom settings.</summary>
    private async Task EnsureConfigured()
    {
        // Each insert is guarded by an existence check because every test in the class shares one
        // database. Whichever test runs first adds the rows, and the rest skip them. All inserts
        // are then saved together.
        await using var db = await Db();
        if (!await db.PortalConfiguration.AnyAsync())
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP",
                Region = Region, AccountId = Account, WorkSpaces = true, AppStream = true, APIRetry = 2, APIDelay = 0
            });
        if (!await db.CustomSettings.AnyAsync())
            db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 90, TenantId = "" });
        if (!await db.AWSAccounts.AnyAsync(x => x.AccountId == Account))
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, Account = "Main", AliasName = "views10d", MasterAccount = true, AppStream = true, DefaultRegion = Region });
        if (!await db.Regions.AnyAsync(x => x.SystemName == Region))
            db.Regions.Add(new global::Models.Region { SystemName = Region, RegionName = "Europe (Ireland)" });
        await db.SaveChangesAsync();
    }

    /// <summary>One stopped fleet with its stack, a private image, a live session with its metrics, and a pool with a session.</summary>
    private static void ResetAws() => StandInState.Reset($$"""
        { "DefaultAccount": "{{Account}}", "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
          "AppStreamFleets": [ { "Name": "fleet-v10d", "DisplayName": "FleetDisplayV10d", "Arn": "arn:aws:appstream:{{Region}}:{{Account}}:fleet/fleet-v10d",
                                 "Description": "FleetDescV10d", "InstanceType": "stream.standard.large", "FleetType": "ON_DEMAND", "State": "STOPPED",
                                 "ImageName": "image-v10d", "ImageArn": "arn:aws:appstream:{{Region}}:{{Account}}:image/image-v10d",
                                 "MaxUserDurationInSeconds": 57600, "DisconnectTimeoutInSeconds": 901, "IdleDisconnectTimeoutInSeconds": 902,
                                 "ComputeCapacityStatus": { "Desired": 3, "Running": 2, "InUse": 1 } } ],
          "AppStreamStacks": [ { "Name": "stack-v10d", "Arn": "arn:aws:appstream:{{Region}}:{{Account}}:stack/stack-v10d" } ],
          "AppStreamAssociations": [ { "FleetName": "fleet-v10d", "StackName": "stack-v10d" } ],
          "AppStreamImages": [ { "Name": "image-v10d", "Arn": "arn:aws:appstream:{{Region}}:{{Account}}:image/image-v10d", "State": "AVAILABLE", "Visibility": "PRIVATE" } ],
          "AppStreamSessions": [ { "Id": "as-sess-v10d", "UserId": "streamer-v10d", "StackName": "stack-v10d", "FleetName": "fleet-v10d", "State": "ACTIVE",
                                   "ConnectionState": "CONNECTED", "AuthenticationType": "SAML", "InstanceId": "i-0v10dstream",
                                   "StartTime": "{{Day}}T08:00:00Z", "MaxExpirationTime": "{{Day}}T23:00:00Z" } ],
          "Metrics": [ { "Namespace": "AWS/AppStream", "MetricName": "InSessionLatency", "Unit": "Milliseconds",
                         "Dimensions": [ { "Name": "FleetName", "Value": "fleet-v10d" }, { "Name": "InstanceId", "Value": "i-0v10dstream" }, { "Name": "SessionId", "Value": "as-sess-v10d" } ],
                         "Points": [ { "Timestamp": "{{Day}}T08:00:00Z", "Value": 45 }, { "Timestamp": "{{Day}}T08:05:00Z", "Value": 61 } ] },
                       { "Namespace": "AWS/AppStream", "MetricName": "UDPPacketLossRate", "Unit": "Percent",
                         "Dimensions": [ { "Name": "FleetName", "Value": "fleet-v10d" }, { "Name": "InstanceId", "Value": "i-0v10dstream" }, { "Name": "SessionId", "Value": "as-sess-v10d" } ],
                         "Points": [ { "Timestamp": "{{Day}}T08:00:00Z", "Value": 2 } ] } ],
          "WorkspacesPools": [ { "PoolId": "wspool-v10d", "PoolName": "PoolV10d", "State": "RUNNING", "BundleId": "wsb-x", "DirectoryId": "wsd-x" } ],
          "WorkspacesPoolSessions": [ { "PoolId": "wspool-v10d", "SessionId": "pool-sess-v10d", "UserId": "pooler-v10d", "InstanceId": "i-0v10dpool",
                                        "AuthenticationType": "SAML", "ConnectionState": "CONNECTED", "StartTime": "{{Day}}T08:00:00Z", "ExpirationTime": "{{Day}}T20:00:00Z" } ]
        } } } } }
        """);

    /// <summary>
    /// Runs the action on a controller built from the program's services and returns the named view
    /// rendered to HTML.
    /// </summary>
    private Task<string> Render<TController>(string action, Func<TController, Task<IActionResult>> call) where TController : Controller =>
        ViewRendering.RenderAsync(_factory.Services, action, call);

    /// <summary>A stored session started now, priced at 1.25 an hour for 2 hours (2.50).</summary>
    private async Task<AppStreamSession> AddPricedSessionAsync()
    {
        // Clears sessions and stats first because the tests share one database and reuse the same
        // session id. A start 5 seconds ago with expiry in 5 hours keeps the session current. The
        // price row is saved with the session through its navigation.
        await using var db = await Db();
        db.AppStreamSessions.RemoveRange(db.AppStreamSessions);
        db.Stats.RemoveRange(db.Stats);
        var price = new AppStreamPrice { Sku = "SKUV10D", RateCode = "RC", Region = Region, Description = "d", InstanceType = "stream.standard.large", UsageType = "u",
            Unit = "Hrs", Operation = "o", LicenseModel = "l", FleetType = "ON_DEMAND", PreInstalledApps = "p", TermType = "OnDemand", PricePerUnitUsd = 1.25m };
        var now = DateTime.UtcNow;
        var session = new AppStreamSession { Account = Account, Region = Region, SessionId = "as-sess-v10d", FleetName = "fleet-v10d", StackName = "stack-v10d",
            InstanceId = "i-0v10dstream", InstanceType = "stream.standard.large", ImageName = "image-v10d", UserId = "streamer-v10d", StartTime = now.AddSeconds(-5),
            ExpirationTime = now.AddHours(5), CreationDate = now, DurationHours = 2, ConnectionState = "CONNECTED", Price = price };
        db.AppStreamSessions.Add(session);
        await db.SaveChangesAsync();
        return session;
    }

    [Fact]
    public async Task AppStreamPagesRenderFleetsSessionsTheFleetFormStatisticsAndGraphs()
    {
        await EnsureConfigured();
        ResetAws();
        await AddPricedSessionAsync();
        // The stat is dated today at 09:00 and the by-instance page is asked for today, so that
        // stat's memory figure, 7654321, must appear on it.
        var statDay = DateTime.Today;
        await using (var db = await Db())
        {
            db.Stats.Add(new Stat { InstanceId = "i-0v10dstream", Username = "streamer-v10d", Updatetime = statDay.AddHours(9), ProcessorInUse = 37, MemoryInUse = 7654321,
                RootTotal = 100, RootAvailable = 40, UserTotal = 200, UserAvailable = 50, TenantId = "" });
            await db.SaveChangesAsync();
        }

        // The fleet, stack and instance type come from the AWS state, and 2.50 is the stored
        // session's price times its duration.
        var index = await Render<AppStreamController>("Index", c => c.Index());
        Assert.Contains("fleet-v10d", index);
        Assert.Contains("stack-v10d", index);
        Assert.Contains("stream.standard.large", index);
        Assert.Contains("2.50", index);
        // Start and Stop post a form with its token; a GET, as a link or an image sends, reaches neither.
        Assert.Matches("<form method=\"post\" class=\"d-inline\" action=\"/AppStream/StopFleet\\?fleetName=fleet-v10d[^>]*><button[^>]*>Stop</button><input name=\"__RequestVerificationToken\"", index);
        // Redirects are off, so the 405 from each fleet action is seen exactly as sent.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        foreach (var action in new[] { "StartFleet", "StopFleet" })
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync($"/AppStream/{action}?fleetName=fleet-v10d&account={Account}&region={Region}")).StatusCode);

        // All three values match the one AWS session of this fleet.
        var sessions = await Render<AppStreamController>("ViewFleetSessions", c => c.ViewFleetSessions("fleet-v10d", Account, Region));
        Assert.Contains("streamer-v10d", sessions);
        Assert.Contains("as-sess-v10d", sessions);
        Assert.Contains("i-0v10dstream", sessions);

        // The form's values come from the fleet's display name, description and disconnect timeout
        // in the AWS state, and the image list carries its ARN.
        var edit = await Render<AppStreamController>("EditFleet", c => c.EditFleet("fleet-v10d", Account, Region));
        Assert.Contains("value=\"FleetDisplayV10d\"", edit);
        Assert.Contains("value=\"FleetDescV10d\"", edit);
        Assert.Contains("value=\"901\"", edit);
        Assert.Contains("arn:aws:appstream:" + Region + ":" + Account + ":image/image-v10d", edit);

        var byInstance = await Render<AppStreamController>("ViewAppStreamByInstance",
            c => c.ViewAppStreamByInstance("i-0v10dstream", "streamer-v10d", "as-sess-v10d", statDay));
        Assert.Contains("7654321", byInstance);
        Assert.Contains("fleet-v10d", byInstance);

        // Both metrics have points on Day, so each graph is drawn and embedded as a base64 PNG
        // with its own alt text.
        var graphs = await Render<AppStreamController>("GetSessionGraphs",
            c => c.GetSessionGraphs(Account, Region, "fleet-v10d", "i-0v10dstream", "as-sess-v10d", DateTime.Parse(Day)));
        Assert.Contains("data:image/png;base64,", graphs);
        Assert.Contains("alt=\"Session Latency\"", graphs);
        Assert.Contains("alt=\"Session Packet Loss\"", graphs);
    }

    [Fact]
    public async Task ApplicationsPagesRenderTheInventoryCostsAndLiveSessions()
    {
        await EnsureConfigured();
        ResetAws();
        await AddPricedSessionAsync();

        // The inventory lists the fleet and stack from AWS, plus the 2.50 cost of the stored
        // session.
        var index = await Render<WorkSpacesApplicationsController>("Index", c => c.Index(default));
        Assert.Contains("fleet-v10d", index);
        Assert.Contains("stack-v10d", index);
        Assert.Contains("2.50", index);

        var live = await Render<WorkSpacesApplicationsController>("Live", c => c.Live(default));
        Assert.Contains("streamer-v10d", live);
        Assert.Contains("i-0v10dstream", live);

        // Each fleet option carries its account in a data attribute beside the fleet name.
        var visualiser = await Render<WorkSpacesApplicationsController>("FleetVisualiser", c => c.FleetVisualiser(default));
        Assert.Contains("<option value=\"fleet-v10d\" data-account=\"" + Account + "\"", visualiser);
        Assert.Contains("stream.standard.large", visualiser);
    }

    [Fact]
    public async Task PoolAndEc2PagesRenderThePoolSessionsAndTheTagForm()
    {
        await EnsureConfigured();
        ResetAws();
        await using (var db = await Db())
        {
            // Inserted only when missing, because the database is shared across the tests of the
            // class.
            if (!await db.WorkspacePools.AnyAsync(x => x.PoolId == "wspool-v10d"))
                db.WorkspacePools.Add(new WorkSpacePool { Account = Account, Region = Region, PoolId = "wspool-v10d", PoolName = "PoolV10d", State = "RUNNING",
                    CreatedAt = DateTime.Now.AddDays(-3), LastUpdated = DateTime.Now });
            await db.SaveChangesAsync();
        }

        // The pool name can come from the stored row, while the session user, id and instance come
        // from the AWS pool sessions.
        var pool = await Render<WorkspacesPoolsController>("ViewWorkspacesPool", c => c.ViewWorkspacesPool("wspool-v10d", Account, Region));
        Assert.Contains("PoolV10d", pool);
        Assert.Contains("pooler-v10d", pool);
        Assert.Contains("pool-sess-v10d", pool);
        Assert.Contains("i-0v10dpool", pool);

        // The tags themselves are read from EC2 (the served SDK, reaching moto only when it runs); with no stored
        // instance the action reads no AWS and the page renders its instance and forms.
        var tags = await Render<Ec2Controller>("ManageEc2Tags", c => c.ManageEc2Tags("i-0v10dnoec2", null));
        Assert.Contains("i-0v10dnoec2", tags);
        Assert.Contains("name=\"NewKey\"", tags);
    }

    [Fact]
    public async Task Ec2ListSearchKeepsToTheInstancesOfTheUserNamed()
    {
        await EnsureConfigured();
        await using (var db = await Db())
        {
            // The two instances are tagged under different keys, Username and assigned_user, for
            // different users.
            db.Ec2Instances.Add(new Ec2Instance { InstanceId = "i-0v18alice", State = "running", Ec2Tags = [new Ec2InstanceTag { Key = "Username", Value = "alice18" }] });
            db.Ec2Instances.Add(new Ec2Instance { InstanceId = "i-0v18bob", State = "running", Ec2Tags = [new Ec2InstanceTag { Key = "assigned_user", Value = "bob18" }] });
            await db.SaveChangesAsync();
        }

        // The search text has a leading space and a capital letter yet finds the instance tagged
        // alice18, so it is trimmed and compared without case. The other user's instance stays off
        // the page.
        var page = await Render<Ec2Controller>("Index", c => c.Index(1, 25, " Alice18"));

        Assert.Contains("i-0v18alice", page);
        Assert.DoesNotContain("i-0v18bob", page);
    }
}
