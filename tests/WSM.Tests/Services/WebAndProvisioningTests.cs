/*
 * Tests the web portal log queries, the parsing and naming of bucket log files, auto provisioning,
 * standby creation and bundle migration checks, each on its own freshly built PostgreSQL database.
 * AWS calls go to the in-process service whose state StandInState seeds from JSON. A test
 * therefore resets that state before building clients, and can read back through those clients
 * what the services created. Database supplies the empty database and Aws wires the logging, core
 * and client-factory services in the order their constructors need them. Provisioning builds the
 * provisioning service on top of those.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using AwsStandIn;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Context;
using Models.Enums;
using Models.Filtering;
using Services;
using Services.AmazonWsm;
using Services.RateException;
using WSM.Tests.Database;

namespace WSM.Tests.Services;

/// <summary>
/// The web portal log queries, auto provisioning and standby creation through the real services on
/// PostgreSQL, with AWS played by the stand-in. Directory group membership is read from Active
/// Directory, which is not here, so the provisioning test starts from a known member.
/// </summary>
[Collection("AWS stand-in")]
public class WebAndProvisioningTests
{
    /// <summary>
    /// The name becomes part of the database name, so tests never share rows. Dropping before
    /// creating removes anything a previous run left behind.
    /// </summary>
    private static async Task<PostgresFactory> Database(string name)
    {
        var factory = new PostgresFactory("wsm_test_webprov_" + name);
        await using var db = factory.CreateDbContext();
        await db.Database.EnsureDeletedAsync();
        await db.Database.EnsureCreatedAsync();
        return factory;
    }

    private static (LoggingService Logging, AmazonCoreService Core, AmazonClientFactory Clients) Aws(PostgresFactory factory)
    {
        var logging = new LoggingService(factory);
        // An empty configuration is passed, so the core service works only from what the database
        // holds.
        var core = new AmazonCoreService(factory, new ConfigurationBuilder().Build(), logging);
        // The client factory reads account settings through AccountConfigurationService and logs
        // throttled calls through RateExceededLogService, both over the same database.
        return (logging, core, new AmazonClientFactory(new AccountConfigurationService(factory, core), logging, core, new RateExceededLogService(factory)));
    }

    [Fact]
    public async Task LogQueriesFilterByDayPortalAndOpenSessionAndCostSessionHours()
    {
        var factory = await Database("weblogs");
        // Midnight three days ago. All times below are offsets from it, so the queried day is the
        // same on every run.
        var day = DateTime.Today.AddDays(-3);
        await using (var db = factory.CreateDbContext())
        {
            var sales = new WorkspacesWebPortal { Arn = "arn:aws:workspaces-web:eu-west-1:123456789012:portal/sales" };
            var ann = new WorkspacesWebUser { Username = "ann" };
            var bob = new WorkspacesWebUser { Username = "bob" };
            // Each row carries both the related entities and the copied username and portal ARN,
            // so filters on either side find it.
            WorkspacesWebLog Log(string type, WorkspacesWebUser user, DateTime at, string url = null) =>
                new() { EventType = type, User = user, UserName = user.Username, Portal = sales, PortalArn = sales.Arn, Timestamp = at, Url = url };
            db.WorkspacesWebLogs.AddRange(
                Log("StartSession", ann, day.AddHours(9)),
                Log("VisitPage", ann, day.AddHours(9.5), "https://www.example.com/a"),
                Log("VisitPage", ann, day.AddHours(10), "https://example.com/b"),
                Log("EndSession", ann, day.AddHours(12)),
                Log("StartSession", bob, day.AddHours(11)),
                Log("VisitPage", bob, day.AddHours(11.5), "https://docs.example.org/"),
                Log("VisitPage", bob, day.AddDays(-10), "https://old.example.net/"));
            await db.SaveChangesAsync();
        }

        var (logging, _, clients) = Aws(factory);
        var service = new WorkspacesWebService(factory, clients, logging);
        var week = new WorkspacesWebLogRequest { DateFrom = day, DateTo = day };
        // Portals are stored through the log rows and only one portal exists, so Single returns
        // its generated Id.
        var portalId = (await service.GetPortals()).Single().Id;

        // Six of the seven rows fall on the queried day.
        Assert.Equal(6, (await service.FetchWorkspaceWebLogs(week)).Count);
        // Only the second user's session has no EndSession. Filtering for open sessions on the
        // portal therefore keeps just its start and its page visit, in time order.
        Assert.Equal(new[] { "StartSession", "VisitPage" },
            (await service.FetchWorkspaceWebLogs(new WorkspacesWebLogRequest { DateFrom = day, DateTo = day, IsActive = true, PortalId = portalId }))
            .OrderBy(x => x.Timestamp).Select(x => x.EventType));
        Assert.Equal(1, await service.ActiveSessionCount());
        // There are two StartSession events on the portal that day.
        Assert.Equal(2, (await service.FetchSessionsPerPortal(week))[portalId]);
        // Both of the first user's visits count under one site, even though one host has a www
        // prefix. The older visit's site falls outside the day.
        Assert.Equal(new[] { ("example.com", 2), ("docs.example.org", 1) },
            service.FetchWorkspaceWebLogSites(week).Select(x => (x.Url, x.Count)));

        // Ann's session lasted three hours; Bob's is still open, so it counts to the end of the day.
        var costs = await service.FetchWorkspaceWebSessionData(day, day, 2);
        var annCost = costs.Single(x => x.UserName == "ann");
        Assert.Equal((3m, 1m, portalId), (annCost.TotalHours, annCost.HoursOverThreshold, annCost.PortalId));
        Assert.Equal(13m, costs.Single(x => x.UserName == "bob").TotalHours);

        // No dates are set, so all seven rows count. At four per page there are only two pages, so
        // page 9 comes back as page 2 holding the last three rows.
        var page = await service.FetchWorkspaceWebLogData(new WorkspacesWebLogRequest { Page = 9, PageSize = 4 });
        Assert.Equal((7, 2, 3), (page.TotalRecords, page.PageNumber, page.Result.Count));
    }

    [Fact]
    public void BucketFilesAreReadAsConcatenatedEventsAndIdentifiedByTheirName()
    {
        // Three JSON objects are joined with no separator between the first two and a newline
        // before the third. The first gives its timestamp as a string and the second as a number.
        var events = WorkspacesWebService.ParseEvents(
            "{\"timestamp\":\"1665179071723\",\"eventType\":\"StartSession\",\"details\":{},\"portalArn\":\"arn:p\",\"userName\":\"ann\"}" +
            "{\"timestamp\":1665179084578,\"eventType\":\"VisitPage\",\"details\":{\"title\":\"Amazon\",\"url\":\"https://www.amazon.com/\"},\"portalArn\":\"arn:p\",\"userName\":\"ann\"}\n" +
            "{\"eventType\":\"EndSession\"}");

        // The third object, which has only an event type, yields no event.
        Assert.Equal(new[] { "StartSession", "VisitPage" }, events.Select(x => x.EventType));
        // The millisecond Unix timestamp is converted to local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1665179084578).LocalDateTime, events[1].Timestamp);
        // Title and URL come from the nested details object.
        Assert.Equal(("Amazon", "https://www.amazon.com/", "ann"), (events[1].Title, events[1].Url, events[1].UserName));

        var guid = Guid.NewGuid();
        // A key that ends in a GUID is identified by that GUID.
        Assert.Equal(guid, WorkspacesWebService.BucketFileIdentifier("b", $"2025/01/06/stream-1-2025-01-06-08-00-00-{guid}"));
        // Without a GUID, the identifier depends only on bucket and key. The same key gives the
        // same value every time, and another key gives a different one.
        Assert.Equal(WorkspacesWebService.BucketFileIdentifier("b", "logs/a.json"), WorkspacesWebService.BucketFileIdentifier("b", "logs/a.json"));
        Assert.NotEqual(WorkspacesWebService.BucketFileIdentifier("b", "logs/a.json"), WorkspacesWebService.BucketFileIdentifier("b", "logs/b.json"));
    }

    /// <summary>
    /// Builds the JSON that StandInState seeds: one account with, for each given region, a
    /// registered directory in a single subnet and one Amazon-owned STANDARD bundle.
    /// </summary>
    private static string AwsState(params (string Region, string Directory)[] directories) =>
        "{\"Accounts\":{\"123456789012\":{\"Regions\":{" + string.Join(",", directories.Select(d =>
            $"\"{d.Region}\":{{\"WorkspaceDirectories\":[{{\"DirectoryId\":\"{d.Directory}\",\"State\":\"REGISTERED\",\"SubnetIds\":[\"subnet-1\"]}}]," +
            "\"WorkspaceBundles\":[{\"BundleId\":\"wsb-std\",\"Owner\":\"AMAZON\",\"ComputeType\":{\"Name\":\"STANDARD\"}}]}")) + "}}}}";

    private static (AmazonWorkspaceProvisioningService Service, AmazonClientFactory Clients) Provisioning(PostgresFactory factory)
    {
        var (logging, core, clients) = Aws(factory);
        var directory = new ActiveDirectoryService(factory, core, logging);
        // The client factory is returned as well, so a test can inspect in AWS what the service
        // created.
        return (new AmazonWorkspaceProvisioningService(factory, logging, clients, core, directory, null, new ReportService(factory, logging)), clients);
    }

    [Fact]
    public async Task AGroupMemberGetsAWorkSpaceInTheProfileDirectoryWithTheProfileTagsOnce()
    {
        StandInState.Reset(AwsState(("eu-west-1", "d-primary")));
        // A zero TransitionDelay makes the seeded AWS state change without waiting.
        StandInState.TransitionDelay = TimeSpan.Zero;
        var factory = await Database("autoprov");
        int profileId;
        await using (var db = factory.CreateDbContext())
        {
            db.AWSAccounts.Add(new AWSAccount { AccountId = "123456789012", MasterAccount = true });
            db.Directories.Add(new global::Models.Directory { DirectoryId = "d-primary", AccountId = "123456789012", DirectoryRegion = "eu-west-1", DirectoryCode = "SLiad", UpdateTime = DateTime.Now });
            var profile = new AutoProvision { GroupName = "WS-Users", AccountId = "123456789012", DirectoryId = "d-primary", BundleId = "wsb-std", Mode = "AUTO_STOP", EnableProfile = true, Region = "eu-west-1", TemporaryDays = 30 };
            db.AutoProvision.Add(profile);
            // Saved first so that the profile's generated Id exists before the tag refers to it.
            await db.SaveChangesAsync();
            db.AutoProvisionTags.Add(new AutoProvisionTag { ProfileId = profile.Id, TagName = "CostCentre", TagValue = "42" });
            await db.SaveChangesAsync();
            profileId = profile.Id;
        }

        var (service, clients) = Provisioning(factory);
        await using (var db = factory.CreateDbContext())
        {
            // The first request creates the WorkSpace and reports it as pending. The same request
            // again is refused with "WorkSpace Exists", so the user never gets two.
            Assert.Equal("Pending", await service.AutoProvisionWorkSpace("CORP\\jdoe", "d-primary", new List<string> { "d-primary" }, "wsb-std", "AUTO_STOP", false, false, profileId, db, "jdoe@corp.example"));
            Assert.Equal("WorkSpace Exists", await service.AutoProvisionWorkSpace("CORP\\jdoe", "d-primary", new List<string> { "d-primary" }, "wsb-std", "AUTO_STOP", false, false, profileId, db, "jdoe@corp.example"));
        }

        await using (var db = factory.CreateDbContext())
        {
            var stored = await db.DirectoryWorkspaces.SingleAsync();
            // The stored row keeps the domain-qualified username, the e-mail address and the
            // profile it came from.
            Assert.Equal((profileId, "CORP\\jdoe", "jdoe@corp.example", "PENDING"), (stored.ApProfileId.Value, stored.Username, stored.Email, stored.State));
            // The profile's TemporaryDays of 30 sets the expiry to 30 days from today.
            Assert.Equal(DateTime.Today.AddDays(30), stored.TemporaryExpiration?.Date);
            // Exactly one WorkSpaceRequested task is logged for the new WorkSpace.
            Assert.Equal(1, await db.PortalTasks.CountAsync(x => x.workspaceid == stored.WorkSpId && x.Step == (int)TaskStep.WorkSpaceRequested));

            var aws = await clients.CreateWorkSpacesClient("123456789012", "eu-west-1");
            var created = (await aws.DescribeWorkspacesAsync(new DescribeWorkspacesRequest { WorkspaceIds = new List<string> { stored.WorkSpId } })).Workspaces.Single();
            // In AWS the WorkSpace carries the user name without its domain prefix, in the
            // profile's directory and bundle.
            Assert.Equal(("jdoe", "d-primary", "wsb-std"), (created.UserName, created.DirectoryId, created.BundleId));
            var tags = (await aws.DescribeTagsAsync(new DescribeTagsRequest { ResourceId = stored.WorkSpId })).TagList;
            // The profile's tag is copied onto the created WorkSpace.
            Assert.Contains(tags, t => t.Key == "CostCentre" && t.Value == "42");
        }
    }

    [Fact]
    public async Task CreateMmrAsksForAStandbyOfEachUnprotectedPrimaryAndLinksIt()
    {
        // Seeds a primary directory in one region and a standby directory in another, each with
        // the standard bundle.
        StandInState.Reset(AwsState(("eu-west-1", "d-primary"), ("eu-central-1", "d-standby")));
        StandInState.TransitionDelay = TimeSpan.Zero;
        var factory = await Database("mmr");
        var (service, clients) = Provisioning(factory);
        // The account row must exist before a client can be created, so this lambda saves it and
        // then returns the client.
        var aws = await ((Func<Task<IAmazonWorkSpaces>>)(async () =>
        {
            await using var db = factory.CreateDbContext();
            db.AWSAccounts.Add(new AWSAccount { AccountId = "123456789012", MasterAccount = true });
            await db.SaveChangesAsync();
            return await clients.CreateWorkSpacesClient("123456789012", "eu-west-1");
        }))();
        // Both primaries are created directly in AWS, so the service finds them already there and
        // only has to add standbys.
        var made = await aws.CreateWorkspacesAsync(new CreateWorkspacesRequest
        {
            Workspaces = new List<WorkspaceRequest>
            {
                new() { DirectoryId = "d-primary", UserName = "ann", BundleId = "wsb-std" },
                new() { DirectoryId = "d-primary", UserName = "bob", BundleId = "wsb-std" }
            }
        });

        await using (var db = factory.CreateDbContext())
        {
            db.Directories.AddRange(
                new global::Models.Directory { DirectoryId = "d-primary", AccountId = "123456789012", DirectoryRegion = "eu-west-1", StandByDirectoryId = "d-standby", ReplicateToStandBy = true, UpdateTime = DateTime.Now },
                new global::Models.Directory { DirectoryId = "d-standby", AccountId = "123456789012", DirectoryRegion = "eu-central-1", UpdateTime = DateTime.Now });
            // Each row takes the WorkspaceId of the pending request at the same position as its
            // own request.
            var ann = new DirectoryWorkspace { DirectoryId = "d-primary", Username = "CORP\\ann", WorkSpId = made.PendingRequests[0].WorkspaceId, Updatetime = DateTime.Now };
            var bob = new DirectoryWorkspace { DirectoryId = "d-primary", Username = "CORP\\bob", WorkSpId = made.PendingRequests[1].WorkspaceId, Updatetime = DateTime.Now };
            db.DirectoryWorkspaces.AddRange(ann, bob);
            await db.SaveChangesAsync();
            // Added after the first save, because the row's DirectoryWorkspaceId only exists from
            // then on. The NoStandBy tag keeps this WorkSpace out of standby creation.
            db.Tags.Add(new PortalTag { DirectoryWorkspaceId = bob.DirectoryWorkspaceId, TagName = "NoStandBy", TagValue = "", TenantId = "" });
            await db.SaveChangesAsync();
        }

        // The primary directory names the standby directory and has ReplicateToStandBy set, so the
        // untagged WorkSpace in it needs a standby.
        await service.CreateMMR();

        await using (var db = factory.CreateDbContext())
        {
            var primary = await db.DirectoryWorkspaces.SingleAsync(x => x.Username == "CORP\\ann" && !x.SecondaryWorkSpace);
            var standby = await db.DirectoryWorkspaces.SingleAsync(x => x.SecondaryWorkSpace);
            // The new secondary row sits in the standby directory and region, and the primary
            // links to it through SecondaryWorkSpId.
            Assert.Equal((primary.SecondaryWorkSpId, "d-standby", "eu-central-1"), (standby.WorkSpId, standby.DirectoryId, standby.Region));
            // The tagged WorkSpace gets no link.
            Assert.Null((await db.DirectoryWorkspaces.SingleAsync(x => x.Username == "CORP\\bob")).SecondaryWorkSpId);

            var central = await clients.CreateWorkSpacesClient("123456789012", "eu-central-1");
            // AWS holds exactly one WorkSpace in the standby directory, and it matches the stored
            // secondary.
            var inAws = (await central.DescribeWorkspacesAsync(new DescribeWorkspacesRequest { DirectoryId = "d-standby" })).Workspaces.Single();
            Assert.Equal((standby.WorkSpId, "ann"), (inAws.WorkspaceId, inAws.UserName));
        }

        // A second run finds ann protected and asks for nothing more.
        await service.CreateMMR();
        await using (var db = factory.CreateDbContext())
            Assert.Equal(1, await db.DirectoryWorkspaces.CountAsync(x => x.SecondaryWorkSpace));
    }

    [Fact]
    public async Task BundleMigrationIsValidOnlyWhenTheBundleIsHeldWhereEverySelectedWorkSpaceIs()
    {
        var factory = await Database("bundlecheck");
        int west, east;
        await using (var db = factory.CreateDbContext())
        {
            var a = new DirectoryWorkspace { WorkSpId = "ws-a", Account = "111", Region = "eu-west-1", Updatetime = DateTime.Now };
            var b = new DirectoryWorkspace { WorkSpId = "ws-b", Account = "111", Region = "us-east-1", Updatetime = DateTime.Now };
            db.DirectoryWorkspaces.AddRange(a, b);
            // For this account the bundle exists only in the first WorkSpace's region.
            db.Bundles.Add(new Bundle { BundleId = "wsb-x", AccountId = "111", Region = "eu-west-1", UpdateTime = DateTime.Now });
            await db.SaveChangesAsync();
            (west, east) = (a.DirectoryWorkspaceId, b.DirectoryWorkspaceId);
        }

        var service = new AmazonValidationService(factory, new LoggingService(factory));
        // The migration is valid when every selected WorkSpace is in a region that holds the
        // bundle.
        Assert.True(await service.CheckBundleMigrationValid(new List<int> { west }, "wsb-x"));
        // Adding the WorkSpace from the other region makes it invalid, even though the account
        // matches.
        Assert.False(await service.CheckBundleMigrationValid(new List<int> { west, east }, "wsb-x"));
    }
}
