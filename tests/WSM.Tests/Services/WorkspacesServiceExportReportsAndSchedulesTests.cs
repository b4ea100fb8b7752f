/*
 * Tests WorkspacesService on its own PostgreSQL database per test, covering unused-desktop listing
 * filtered by role claims, IP location lookup with a cache, rebuild scheduling through Hangfire,
 * per-process CPU contributors and cursor paging. CreateService builds the service on the real
 * logging, core, client, report and CloudWatch services, but hands it RecordingJobClient so that
 * scheduled jobs are captured instead of stored. The location test points AppInfo.LicensingUrl at
 * the licence fixture for the length of one call. It then reads the fixture's request record to
 * see which lookups were made.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Context;
using Models.Helpers;
using Services;
using Services.AmazonWsm;
using Services.RateException;
using WSM.Tests.Database;

namespace WSM.Tests.Services;

/// <summary>
/// WorkspacesService's export, reports, paging, location data and schedules (WorkspacesService.ExportReportsAndSchedules.cs) through the real service on PostgreSQL.
/// </summary>
[Collection("Licence stand-in")]
public class WorkspacesServiceExportReportsAndSchedulesTests(WSM.Tests.Web.LicenceRefusingFactory _licence)
{
    /// <summary>Keeps the jobs the service creates instead of storing them.</summary>
    private sealed class RecordingJobClient : IBackgroundJobClient
    {
        /// <summary>
        /// Holds each created job with the state it was created in, in call order.
        /// </summary>
        public List<(Job Job, IState State)> Created { get; } = new();

        public string Create(Job job, IState state)
        {
            Created.Add((job, state));
            // Ids are the running count as a string, so the first job is "1".
            return Created.Count.ToString();
        }

        /// <summary>
        /// Accepts every state change without keeping it.
        /// </summary>
        public bool ChangeState(string jobId, IState state, string expectedState) => true;
    }

    private static async Task<(WorkspacesService Service, PostgresFactory Factory, RecordingJobClient Jobs)> CreateService(string name)
    {
        // The name is appended to the database name, so each test gets its own database, which is
        // dropped and recreated below.
        var factory = new PostgresFactory("wsm_test_svcwsb_" + name);
        await using (var db = factory.CreateDbContext())
        {
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
        }

        var logging = new LoggingService(factory);
        var core = new AmazonCoreService(factory, new ConfigurationBuilder().Build(), logging);
        var clients = new AmazonClientFactory(new AccountConfigurationService(factory, core), logging, core, new RateExceededLogService(factory));
        // Passed to WorkspacesService as its IBackgroundJobClient, so every job it schedules lands
        // in Created.
        var jobs = new RecordingJobClient();
        return (new WorkspacesService(factory, logging, core, jobs,
            new ReportService(factory, logging), new AmazonCloudWatchService(factory, core, logging, clients)), factory, jobs);
    }

    [Fact]
    public async Task UnusedWorkspacesListsThePrimaryDesktopsTheUsersRolesSeeUnusedForTheDays()
    {
        var (service, factory, _) = await CreateService("unused");
        await using (var db = factory.CreateDbContext())
        {
            var user = new WsmUser { Id = Guid.NewGuid(), UserName = "admin@corp" };
            var role = new WsmRole("EuropeAdmins");
            db.Users.Add(user);
            db.Roles.Add(role);
            db.UserRoles.Add(new IdentityUserRole<Guid> { UserId = user.Id, RoleId = role.Id });
            // The user sees a region through a Region claim on one of its roles.
            db.RoleClaims.Add(new IdentityRoleClaim<Guid> { RoleId = role.Id, ClaimType = "Region", ClaimValue = "eu-west-1" });

            // Builds a desktop row. The standby flag marks it as a secondary WorkSpace.
            DirectoryWorkspace Desktop(string name, string region, DateTime? lastConnect, DateTime created, bool standby = false) => new()
            {
                ComputerName = name, WorkSpId = "ws-" + name, Region = region, LastConnect = lastConnect, CreateDate = created,
                SecondaryWorkSpace = standby, Updatetime = DateTime.Now
            };
            db.DirectoryWorkspaces.AddRange(
                Desktop("idle", "eu-west-1", DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-400)),
                Desktop("never", "eu-west-1", null, DateTime.Today.AddDays(-35)),
                Desktop("busy", "eu-west-1", DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-400)),
                Desktop("new", "eu-west-1", null, DateTime.Today.AddDays(-3)),
                Desktop("standby", "eu-west-1", DateTime.Today.AddDays(-90), DateTime.Today.AddDays(-400), standby: true),
                Desktop("elsewhere", "us-east-1", DateTime.Today.AddDays(-90), DateTime.Today.AddDays(-400)));
            await db.SaveChangesAsync();
        }

        // With 28 days, two desktops qualify: the idle one, last connected 40 days ago, and the
        // never-connected one created 35 days ago. The busy one and the one created 3 days ago
        // fall short. The secondary, and the one in a region the role lacks, are left out.
        var unused = await service.UnusedWorkspaces(28, "admin@corp");

        Assert.Equal(new[] { "idle", "never" }, unused.Select(x => x.ComputerName));
        // With no last connection, unused days run from the creation date, giving 35.
        Assert.Equal(new int?[] { 40, 35 }, unused.Select(x => x.UnusedDays));
        // A user with no roles sees no region, so the result is empty.
        Assert.Empty(await service.UnusedWorkspaces(28, "stranger@corp"));
    }

    [Fact]
    public async Task PopulateLocationDataLooksUpAndCachesOnlyTheLoginAddressesNotCached()
    {
        var (service, factory, _) = await CreateService("location");
        await using (var db = factory.CreateDbContext())
        {
            db.DirectoryWorkspaces.AddRange(
                new DirectoryWorkspace { ComputerName = "a", LoginIpAddress = "203.0.113.7", Updatetime = DateTime.Now },
                new DirectoryWorkspace { ComputerName = "b", LoginIpAddress = "198.51.100.9", Updatetime = DateTime.Now },
                new DirectoryWorkspace { ComputerName = "c", LoginIpAddress = "", Updatetime = DateTime.Now },
                new DirectoryWorkspace { ComputerName = "d", LoginIpAddress = "10.9.8.7", Updatetime = DateTime.Now });
            // One address is already cached and one is empty, which leaves two to look up.
            db.LocationCaches.Add(new IpLocationCache { IpAddress = "198.51.100.9", City = "Leeds", UpdatedDate = DateTime.Now });
            await db.SaveChangesAsync();
        }

        // The lookup (AmazonCoreService.GetCountryFromIPAsync) asks the licensing server: the stand-in
        // places addresses from its table (stubs/licence/vendor-data.json) and records each call.
        var licensingUrl = AppInfo.LicensingUrl;
        // The static URL is swapped for the fixture's. The finally block restores the old value,
        // so other tests are not pointed at the fixture.
        AppInfo.LicensingUrl = _licence.LicensingUrl;
        var record = $"/tmp/wsm-licence-{new Uri(_licence.LicensingUrl).Port}.jsonl";
        // Lines already in the record are counted first, so only the calls made by this run are
        // read below.
        var recorded = File.Exists(record) ? File.ReadAllLines(record).Length : 0;
        try
        {
            await service.PopulateLocationData();
        }
        finally
        {
            AppInfo.LicensingUrl = licensingUrl;
        }

        var asked = File.ReadAllLines(record).Skip(recorded).Select(x => System.Text.Json.JsonDocument.Parse(x).RootElement)
            .Where(x => x.GetProperty("path").GetString() == "/api/iplookup/").Select(x => x.GetProperty("query").GetProperty("ip").GetString());
        // Only the two uncached addresses were looked up. They are sorted so the check does not
        // depend on call order.
        Assert.Equal(new[] { "10.9.8.7", "203.0.113.7" }, asked.Order());
        await using (var db = factory.CreateDbContext())
        {
            var cached = await db.LocationCaches.OrderBy(x => x.IpAddress).Select(x => new { x.IpAddress, x.City }).ToListAsync();
            // The existing cached row is unchanged and one looked-up address is added with its
            // city. The other looked-up address adds no row.
            Assert.Equal(new[] { ("198.51.100.9", "Leeds"), ("203.0.113.7", "Dublin") }, cached.Select(x => (x.IpAddress, x.City)));
        }
    }

    [Fact]
    public async Task ScheduleRebuildsSchedulesTheLifecycleRebuildOfEachBundleWorkSpaceAtTheNextRebuildTime()
    {
        var (service, factory, jobs) = await CreateService("rebuild");
        int firstId, secondId;
        await using (var db = factory.CreateDbContext())
        {
            var first = new DirectoryWorkspace { ComputerName = "one", BundleId = "wsb-1", RebootTime = new TimeSpan(4, 0, 0), Updatetime = DateTime.Now };
            // This row has no RebootTime, only Reboothour 5, which the test expects to be read as
            // 05:00.
            var second = new DirectoryWorkspace { ComputerName = "two", BundleId = "wsb-1", Reboothour = 5, Updatetime = DateTime.Now };
            db.DirectoryWorkspaces.AddRange(first, second,
                new DirectoryWorkspace { ComputerName = "other", BundleId = "wsb-2", Updatetime = DateTime.Now });
            await db.SaveChangesAsync();
            (firstId, secondId) = (first.DirectoryWorkspaceId, second.DirectoryWorkspaceId);
        }

        // Read before the call; Next works from this reading.
        var before = DateTime.Now;
        await service.ScheduleRebuilds(true, "wsb-1", null, "admin@corp");

        Assert.Equal(2, jobs.Created.Count);
        Assert.All(jobs.Created, x =>
        {
            // Every job calls ScheduleRebuildWorkspace on the lifecycle service interface.
            Assert.Equal(typeof(IAmazonWorkspaceLifecycleService), x.Job.Type);
            Assert.Equal(nameof(IAmazonWorkspaceLifecycleService.ScheduleRebuildWorkspace), x.Job.Method.Name);
        });

        // Gives the rebuild time today if it is still ahead, otherwise the same time tomorrow. For
        // example, at 06:30 both 04:00 and 05:00 give tomorrow.
        DateTime Next(TimeSpan time) => before.Date.Add(time) > before ? before.Date.Add(time) : before.Date.Add(time).AddDays(1);
        // Jobs are matched to rows by their first argument, the DirectoryWorkspaceId.
        var scheduled = jobs.Created.ToDictionary(x => (int)x.Job.Args[0], x => x);
        // The arguments are the row Id, the requesting user and the flag passed to
        // ScheduleRebuilds.
        Assert.Equal(new object[] { firstId, "admin@corp", true }, scheduled[firstId].Job.Args);
        // ScheduledState holds its time in UTC, so the expected local time is converted before
        // comparing.
        Assert.Equal(Next(new TimeSpan(4, 0, 0)).ToUniversalTime(), ((ScheduledState)scheduled[firstId].State).EnqueueAt);
        Assert.Equal(Next(new TimeSpan(5, 0, 0)).ToUniversalTime(), ((ScheduledState)scheduled[secondId].State).EnqueueAt);
    }

    [Fact]
    public async Task GetCpuContributorsAsyncKeepsTheProcessesThatReachedTheThresholdInTheWindow()
    {
        var (service, factory, _) = await CreateService("contributors");
        // A fixed start makes the 30-minute window and each sample's offset exact.
        var start = new DateTime(2025, 1, 6, 10, 0, 0);
        await using (var db = factory.CreateDbContext())
        {
            // Every sample uses 512 MiB of memory and is on the "desk" computer unless another is
            // given.
            WorkSpaceProcess Sample(string name, byte cpu, int minute, string computer = "desk") => new()
            {
                ComputeTypeName = computer, ProcessName = name, ProcessorUsage = cpu, MemoryUsage = 512L * 1024 * 1024,
                ProcessCount = 1, ProcessUsername = "CORP\\ann", CreatedDate = start.AddMinutes(minute)
            };
            db.WorkspaceProcesses.AddRange(
                Sample("encoder", 90, 5), Sample("encoder", 30, 10),
                Sample("browser", 60, 5), Sample("browser", 50, 10),
                Sample("idle", 5, 5),
                Sample("encoder", 99, 45),
                Sample("miner", 95, 5, computer: "other"));
            await db.SaveChangesAsync();
        }

        // The window is 10:00 to 10:30 on "desk" with a threshold of 50. The encoder samples at 90
        // and 30 and the browser samples at 60 and 50 fall inside it. The encoder sample at minute
        // 45 is outside, "idle" never reaches 50, and "miner" is on another computer.
        var contributors = await service.GetCpuContributorsAsync("desk", start, start.AddMinutes(30), 50);

        // The browser's 50 equals the threshold and still counts.
        Assert.Equal(new[] { "encoder", "browser" }, contributors.Select(x => x.Name));
        var encoder = contributors[0];
        Assert.Equal(90, encoder.MaxCpuPercent);
        // This is the average of the encoder's two samples in the window, (90 + 30) / 2 = 60. The
        // sample at 30 counts even though it is below the threshold.
        Assert.Equal(60, encoder.AverageCpuPercent);
        Assert.Equal(2, encoder.SampleCount);
        // 512 × 1024 × 1024 bytes are reported as 512 MB.
        Assert.Equal(512, encoder.MaxMemoryMb);
        Assert.Equal(@"CORP\ann", encoder.Username);
    }

    [Fact]
    public async Task GetWorkspacesPagesByCursorUntilNoMoreRemain()
    {
        var (service, factory, _) = await CreateService("paging");
        await using (var db = factory.CreateDbContext())
        {
            for (var i = 1; i <= 3; i++)
                db.DirectoryWorkspaces.Add(new DirectoryWorkspace { ComputerName = "pc" + i, WorkSpId = "ws-" + i, LitigationHold = i != 2, Updatetime = DateTime.Now });
            await db.SaveChangesAsync();
        }

        // A null token starts from the first record.
        var first = await service.GetWorkspaces(2, null);
        var second = await service.GetWorkspaces(2, first.NextToken);

        Assert.Equal(new[] { "ws-1", "ws-2" }, first.Workspaces.Select(x => x.WorkSpId));
        Assert.True(first.HasMore);
        Assert.Equal(new[] { "ws-3" }, second.Workspaces.Select(x => x.WorkSpId));
        Assert.False(second.HasMore);
        // The last page gives no token to follow.
        Assert.Null(second.NextToken);

        var held = await service.GetWorkspacesOnLitigationHold(2, null);
        // Both held WorkSpaces fit in one page of two, and HasMore is false even though that page
        // is full.
        Assert.Equal(new[] { "ws-1", "ws-3" }, held.Workspaces.Select(x => x.WorkSpId));
        Assert.False(held.HasMore);
    }
}
