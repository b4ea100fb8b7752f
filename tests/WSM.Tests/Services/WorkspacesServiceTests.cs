/*
 * Runs WorkspacesService against real PostgreSQL, with each test in its own database that is
 * dropped and recreated first. A test seeds rows through a short-lived context from the same
 * factory the service uses. It then checks the service's answer, or reads rows back through a
 * fresh context. Covered are the filtered, sorted and paged workspace list with its tag search and
 * role scoping, the lookup by id and account name, the provisioning and billing verdicts, and tag
 * upsert.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Filtering;
using Services;
using WSM.Tests.Database;

namespace WSM.Tests.Services;

/// <summary>
/// WorkspacesService (the members in WorkspacesService.cs) over PostgreSQL: the workspace page's
/// filtered, paged list, then the lookups and reports it rests on.
/// </summary>
public class WorkspacesServiceTests
{
    /// <summary>
    /// Returns the factory alongside the service, so the test seeds and inspects the same database
    /// the service reads. LoggingService and ReportService share that factory. The per-test name
    /// suffix keeps rows from leaking between tests.
    /// </summary>
    private static async Task<(WorkspacesService Service, PostgresFactory Factory)> CreateService(string database)
    {
        var factory = new PostgresFactory("wsm_test_svcwsa_" + database);
        await using (var db = factory.CreateDbContext())
        {
            // EnsureCreatedAsync does nothing to a database that already exists, so dropping it
            // first is what guarantees an empty schema even when an earlier run left rows behind.
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
        }

        var logging = new LoggingService(factory);
        var service = new WorkspacesService(factory, logging, null, null, new ReportService(factory, logging), null);
        return (service, factory);
    }

    /// <summary>
    /// Builds an unsaved workspace where only the id, computer name, region and username vary. The
    /// default username carries a domain prefix before a backslash, the shape the id-and-account
    /// lookup test depends on.
    /// </summary>
    private static DirectoryWorkspace Workspace(string workSpId, string computerName, string region, string username = "CORP\\user") => new()
    {
        WorkSpId = workSpId,
        ComputerName = computerName,
        Region = region,
        Account = "123456789012",
        DirectoryId = "d-1",
        Username = username,
        State = "AVAILABLE",
        Updatetime = DateTime.Now
    };

    /// <summary>
    /// When a region is given, the user is linked through UserRoles to a role holding a Region
    /// claim. The region therefore reaches the user only through role membership. Without one, the
    /// user has no role at all.
    /// </summary>
    private static async Task<Guid> AddUser(WsmContext db, string userName, string regionClaim = null)
    {
        var user = new WsmUser { Id = Guid.NewGuid(), UserName = userName };
        db.Users.Add(user);
        if (regionClaim != null)
        {
            var role = new WsmRole { Name = "Regional" };
            db.Roles.Add(role);
            db.UserRoles.Add(new IdentityUserRole<Guid> { UserId = user.Id, RoleId = role.Id });
            db.RoleClaims.Add(new IdentityRoleClaim<Guid> { RoleId = role.Id, ClaimType = "Region", ClaimValue = regionClaim });
        }
        await db.SaveChangesAsync();
        return user.Id;
    }

    /// <summary>
    /// Seeds the eu-west-2 rows in the order C, A, B, so the page order can only come from the
    /// requested sort, and the region filter must drop ws-x.
    /// </summary>
    [Fact]
    public async Task FilteredWorkspaceListPagesFiltersAndSearchesTags()
    {
        var (service, factory) = await CreateService("list");
        await using (var db = factory.CreateDbContext())
        {
            await AddUser(db, "admin");
            db.DirectoryWorkspaces.AddRange(
                Workspace("ws-c", "WSAMZN-C", "eu-west-2"),
                Workspace("ws-a", "WSAMZN-A", "eu-west-2"),
                Workspace("ws-b", "WSAMZN-B", "eu-west-2"),
                Workspace("ws-x", "WSAMZN-X", "us-east-1"));
            await db.SaveChangesAsync();
            // The tag needs the generated DirectoryWorkspaceId, which exists only after the first
            // save.
            var tagged = await db.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == "ws-b");
            db.Tags.Add(new PortalTag { DirectoryWorkspaceId = tagged.DirectoryWorkspaceId, TagName = "Environment", TagValue = "Prod" });
            await db.SaveChangesAsync();
        }

        WorkspaceDataRequest Page(int page) => new()
        {
            Username = "admin",
            PageNumber = page,
            RecordsDisplayed = 2,
            Filter = new WorkspaceDataFilterRequest { Region = ["eu-west-2"], Sort = "ComputerName", SortDir = "desc" }
        };

        var first = await service.GetFilteredOrderedWorkspaceList(Page(1));
        var second = await service.GetFilteredOrderedWorkspaceList(Page(2));

        // TotalRecords counts every filtered match (3), not the two rows on the page; descending
        // order puts C and B on page 1 and A on page 2.
        Assert.Equal(3, first.TotalRecords);
        Assert.Equal(["WSAMZN-C", "WSAMZN-B"], first.Result.Select(x => x.ComputerName));
        Assert.Equal(["WSAMZN-A"], second.Result.Select(x => x.ComputerName));
        Assert.Equal("Prod", first.Result[1].Tags["Environment"]);

        // There is no region filter and the search is lower-case. The one hit is ws-b, whose only
        // link to the text is its tag value Prod, so the search reaches tag values and ignores
        // case.
        var search = await service.GetFilteredOrderedWorkspaceList(new WorkspaceDataRequest
        {
            Username = "admin", PageNumber = 1, RecordsDisplayed = 5, Filter = new WorkspaceDataFilterRequest { Search = "prod" }
        });
        Assert.Equal("ws-b", Assert.Single(search.Result).WorkSpId);
    }

    /// <summary>
    /// The Region claim, held through a role, limits the list to us-east-1 even though the request
    /// has no region filter. A username with no user row gets zero records rather than an unscoped
    /// list.
    /// </summary>
    [Fact]
    public async Task FilteredWorkspaceListKeepsToTheRolesRegionAndUnknownUsersSeeNothing()
    {
        var (service, factory) = await CreateService("roles");
        await using (var db = factory.CreateDbContext())
        {
            await AddUser(db, "useast", "us-east-1");
            db.DirectoryWorkspaces.AddRange(Workspace("ws-a", "WSAMZN-A", "eu-west-2"), Workspace("ws-x", "WSAMZN-X", "us-east-1"));
            await db.SaveChangesAsync();
        }

        var scoped = await service.GetFilteredOrderedWorkspaceList(new WorkspaceDataRequest { Username = "useast", PageNumber = 1, RecordsDisplayed = 10 });
        var unknown = await service.GetFilteredOrderedWorkspaceList(new WorkspaceDataRequest { Username = "nobody", PageNumber = 1, RecordsDisplayed = 10 });

        Assert.Equal("ws-x", Assert.Single(scoped.Result).WorkSpId);
        Assert.Equal(0, unknown.TotalRecords);
    }

    /// <summary>
    /// The lookup gets only the upper-cased account part of the prefixed username and still
    /// matches. A mere tail of that name returns null, so the whole account part is compared, not a
    /// suffix.
    /// </summary>
    [Fact]
    public async Task WorkspaceByIdMatchesTheBareSamAccountIgnoringCase()
    {
        var (service, factory) = await CreateService("bysam");
        await using (var db = factory.CreateDbContext())
        {
            db.DirectoryWorkspaces.Add(Workspace("ws-1", "WSAMZN-1", "eu-west-2", "CORP\\jsmith"));
            await db.SaveChangesAsync();
        }

        Assert.NotNull(service.GetWorkspaceByWorkSpIdAndUsername("ws-1", "JSMITH"));
        Assert.Null(service.GetWorkspaceByWorkSpIdAndUsername("ws-1", "smith"));
    }

    /// <summary>
    /// ws-hot has a positive alert count with high AP and AM. ws-cold has a negative count with low
    /// values, and ws-none keeps the defaults and appears on neither list.
    /// </summary>
    [Fact]
    public async Task ProvisioningReportsAndPerformanceFollowTheAlertStreak()
    {
        var (service, factory) = await CreateService("perf");
        await using (var db = factory.CreateDbContext())
        {
            var hot = Workspace("ws-hot", "WSAMZN-H", "eu-west-2");
            hot.AlertCount = 12; hot.AP = 95; hot.AM = 90;
            var cold = Workspace("ws-cold", "WSAMZN-C", "eu-west-2");
            cold.AlertCount = -3; cold.AP = 2; cold.AM = 10;
            db.DirectoryWorkspaces.AddRange(hot, cold, Workspace("ws-none", "WSAMZN-N", "eu-west-2"));
            await db.SaveChangesAsync();
        }

        Assert.Equal("ws-hot", Assert.Single(await service.GetUnderprovisioned()).WorkSpId);
        Assert.Equal("ws-cold", Assert.Single(await service.GetOverprovisioned()).WorkSpId);
        // ws-cold gets Optimised although it is on the over-provisioned list, so the list and the
        // verdict are separate decisions. ws-none gets an empty string.
        Assert.Equal("Review (Under)", await service.GetWorkSpacePerformanceEfficiency("ws-hot"));
        Assert.Equal("Optimised", await service.GetWorkSpacePerformanceEfficiency("ws-cold"));
        Assert.Equal(string.Empty, await service.GetWorkSpacePerformanceEfficiency("ws-none"));
    }

    [Fact]
    public async Task BillingEfficiencyReviewsAnUnderusedAlwaysOnWorkspace()
    {
        var (service, factory) = await CreateService("billing");
        // A fixed fetch day keeps the month projection independent of the day the test runs.
        var fetched = new DateTime(2025, 1, 20);
        await using (var db = factory.CreateDbContext())
        {
            // 20 hours by the 20th projects 31 for January, under the 80-hour threshold: a review on
            // ALWAYS_ON (AUTO_STOP would cost less), none on AUTO_STOP.
            db.Hours.AddRange(
                new Hours { WorkspaceID = "ws-ao", DateFetched = fetched, BillableHours = 20, UsageThreshold = 80, InitialMode = "ALWAYS_ON", NewMode = "ALWAYS_ON" },
                new Hours { WorkspaceID = "ws-as", DateFetched = fetched, BillableHours = 20, UsageThreshold = 80, InitialMode = "AUTO_STOP", NewMode = "AUTO_STOP" });
            await db.SaveChangesAsync();
        }

        // Both rows share hours, threshold and day, so only the mode decides the verdict. A
        // workspace with no Hours row gets an empty string, not a verdict.
        Assert.Equal("Review", await service.GetWorkSpaceBillingEfficiency("ws-ao"));
        Assert.Equal("Optimised", await service.GetWorkSpaceBillingEfficiency("ws-as"));
        Assert.Equal(string.Empty, await service.GetWorkSpaceBillingEfficiency("ws-unknown"));
    }

    [Fact]
    public async Task CreateTagReplacesTheValueOfAnExistingKey()
    {
        var (service, factory) = await CreateService("tags");
        int id;
        await using (var db = factory.CreateDbContext())
        {
            var ws = Workspace("ws-1", "WSAMZN-1", "eu-west-2");
            db.DirectoryWorkspaces.Add(ws);
            await db.SaveChangesAsync();
            id = ws.DirectoryWorkspaceId;
        }

        await service.CreateTag(new PortalTag { DirectoryWorkspaceId = id, TagName = "Owner", TagValue = "a" });
        await service.CreateTag(new PortalTag { DirectoryWorkspaceId = id, TagName = "Owner", TagValue = "b" });

        await using (var db = factory.CreateDbContext())
        {
            // SingleAsync throws if a second row exists, so this also checks that the second call
            // replaced the first instead of inserting beside it.
            Assert.Equal("b", (await db.Tags.SingleAsync(x => x.DirectoryWorkspaceId == id)).TagValue);
        }
    }
}
