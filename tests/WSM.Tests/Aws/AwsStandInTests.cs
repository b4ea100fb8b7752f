/*
 * Runs the program's own client factory and its lifecycle, CloudWatch and reboot services against
 * the in-memory AWS state in StandInState and a PostgreSQL database. The fixture builds the
 * database once, seeds one master account and one portal configuration, and wires the services.
 * Each test first calls Reset to load its own JSON state, then adds DirectoryWorkspace rows. It
 * checks the AWS side through DescribeWorkspaces and the database side through fresh contexts.
 * Database rows are not cleared between tests, so each test uses workspace ids of its own, and the
 * scheduling test also uses a directory of its own.
 */
using Amazon;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using AwsStandIn;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Context;
using Models.Enums;
using Models.WorkspaceAdvisor;
using Services;
using Services.AmazonWsm;
using Services.AmazonWsm.Facades;
using Services.AmazonWsm.Strategies;
using Services.RateException;
using WSM.Tests.Database;

namespace WSM.Tests.Aws;

/// <summary>
/// The program's own AmazonClientFactory and services over PostgreSQL (one master account, so the
/// clients resolve credentials themselves) and the in-memory AWS stand-in. Dependencies a path does
/// not reach (Graph, AD, Intune, mail, validation) are left null.
/// </summary>
public sealed class AwsStandInFixture : IDbContextFactory<WsmContext>
{
    /// <summary>
    /// Reset writes this id as the state's DefaultAccount, and the database stores it as the master
    /// account. A client whose access key the state does not map therefore resolves to this
    /// account's state, unless AWS_STANDIN_ACCOUNT is set.
    /// </summary>
    public const string Account = "210987654321";
    public const string Region = "eu-west-2";

    public AwsStandInFixture()
    {
        // Makes SDK model list properties start as empty lists rather than null. Checks such as
        // Assert.Empty(created.FailedRequests) and the Single calls on response lists read these
        // lists directly.
        AWSConfigs.InitializeCollections = true;
        using (var db = CreateDbContext())
        {
            // EnsureDeleted followed by EnsureCreated rebuilds the schema from the model, so no
            // row from an earlier run is left over. The collection fixture is built once for the
            // whole collection, not once per test.
            db.Database.EnsureDeleted();
            db.Database.EnsureCreated();
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, Account = "Test", MasterAccount = true, DefaultRegion = Region });
            // The last test deletes this row to make a lookup fail and adds it back in a finally
            // block, so later tests still find exactly one configuration.
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.test", NetBiosName = "CORP", Region = Region,
                APIRetry = 2, APIDelay = 0, DisableDeleteComputerObject = true
            });
            // Tests reach this row with Single() to switch EnableLitigationHold and
            // AutoDeleteSimulate, so there must be exactly one.
            db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 14 });
            db.SaveChanges();
        }

        // The order follows the constructors: logging is needed by the core service, and the core
        // service is needed by the account configuration service and the factory.
        Logging = new LoggingService(this);
        Core = new AmazonCoreService(this, new ConfigurationBuilder().Build(), Logging);
        Clients = new AmazonClientFactory(new AccountConfigurationService(this, Core), Logging, Core, new RateExceededLogService(this));
        Lifecycle = new AmazonWorkspaceLifecycleService(new HttpContextAccessor(), this, Core, Clients, null, null, Logging, null,
            new ReportService(this, Logging), null, null, null, null, null);
    }

    public LoggingService Logging { get; }
    public AmazonCoreService Core { get; }
    public AmazonClientFactory Clients { get; }
    public AmazonWorkspaceLifecycleService Lifecycle { get; }

    /// <summary>
    /// Every call opens a separate context on the same database. Short-lived contexts let a test
    /// read what a service has committed instead of objects an earlier context still tracks.
    /// </summary>
    public WsmContext CreateDbContext() => WsmContextPostgresTests.CreateContext("wsm_test_aws");
}

// Runs alone: the stand-in is process-wide, and the lifecycle service's retry count is static, so a
// test host building the service elsewhere would change it mid-test.
[CollectionDefinition("AWS stand-in", DisableParallelization = true)]
public class AwsStandInCollection : ICollectionFixture<AwsStandInFixture> { }

[Collection("AWS stand-in")]
public class AwsStandInTests(AwsStandInFixture f)
{
    private const string Account = AwsStandInFixture.Account;
    private const string Region = AwsStandInFixture.Region;
    /// <summary>
    /// The one directory that Reset seeds, and the default directory of Ws and AddRow.
    /// </summary>
    private const string Dir = "d-9c67000001";

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and fills in only {{…}}. The workspace
    /// and metric items are spliced into their arrays, and empty arguments leave the arrays empty.
    /// The whole process state is replaced, which drops items and pending changes left by earlier
    /// tests.
    /// </summary>
    private static void Reset(string workspaces = "", string metrics = "")
    {
        StandInState.Reset($$"""
            { "DefaultAccount": "{{Account}}", "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
              "WorkspaceDirectories": [ { "DirectoryId": "{{Dir}}", "State": "REGISTERED", "SubnetIds": [ "subnet-0a" ] } ],
              "WorkspaceBundles": [ { "BundleId": "wsb-std00001", "Name": "Standard", "Owner": "AMAZON", "ComputeType": { "Name": "STANDARD" },
                                      "RootStorage": { "Capacity": "80" }, "UserStorage": { "Capacity": "50" } } ],
              "Workspaces": [ {{workspaces}} ], "Metrics": [ {{metrics}} ] } } } } }
            """);
        // Reset leaves the delay alone, and a test may have set it to minutes. With zero, a change
        // scheduled by Later is due at once and settles on the next client call.
        StandInState.TransitionDelay = TimeSpan.Zero;
    }

    /// <summary>
    /// The user name is the id plus "-user", the same value AddRow stores, so the database row and
    /// the AWS item agree.
    /// </summary>
    private static string Ws(string id, string state, string mode = "ALWAYS_ON", string dir = Dir) =>
        $$"""{ "WorkspaceId": "{{id}}", "DirectoryId": "{{dir}}", "UserName": "{{id}}-user", "BundleId": "wsb-std00001", "State": "{{state}}", "WorkspaceProperties": { "RunningMode": "{{mode}}" } }""";

    /// <summary>
    /// Builds a fresh client through the factory each time. It returns null when the id is not
    /// found, which is how the tests see that a termination removed the WorkSpace.
    /// </summary>
    private async Task<WorkspaceState> StateOf(string id)
    {
        var client = await f.Clients.CreateWorkSpacesClient(Account, Region);
        var found = await client.DescribeWorkspacesAsync(new DescribeWorkspacesRequest { WorkspaceIds = new() { id } });
        return found.Workspaces.SingleOrDefault()?.State;
    }

    /// <summary>
    /// Uptime starts at 12, so a test can tell a reboot that reset it to 0 from a failed one that
    /// left it alone. The row's generated key is returned for Row and the lifecycle calls.
    /// </summary>
    private int AddRow(string id)
    {
        using var db = f.CreateDbContext();
        var row = new DirectoryWorkspace { WorkSpId = id, Account = Account, Region = Region, DirectoryId = Dir, Username = id + "-user", Uptime = 12 };
        db.DirectoryWorkspaces.Add(row);
        db.SaveChanges();
        return row.DirectoryWorkspaceId;
    }

    /// <summary>
    /// Reads without tracking from a new context, so the value is the one stored now. The result is
    /// null once the row has been deleted.
    /// </summary>
    private DirectoryWorkspace Row(int id)
    {
        using var db = f.CreateDbContext();
        return db.DirectoryWorkspaces.AsNoTracking().SingleOrDefault(x => x.DirectoryWorkspaceId == id);
    }

    [Fact]
    public async Task Workspace_IsCreatedListedRebootedAndTerminatedThroughTheProgramsClients()
    {
        Reset();
        var client = await f.Clients.CreateWorkSpacesClient(Account, Region);

        var created = await client.CreateWorkspacesAsync(new CreateWorkspacesRequest
        {
            Workspaces = new() { new WorkspaceRequest { DirectoryId = Dir, BundleId = "wsb-std00001", UserName = "alice" } }
        });
        Assert.Empty(created.FailedRequests);
        var id = Assert.Single(created.PendingRequests).WorkspaceId;
        // A new WorkSpace is reported as PENDING. Its change to AVAILABLE is scheduled and settles
        // on the next call, because Reset left the delay at zero.
        Assert.Equal(WorkspaceState.PENDING, created.PendingRequests[0].State);

        var listed = await new AmazonWorkspacesFacade(client, new AmazonRetryStrategy(1, f.Core, Account, Region)).GetAllWorkspacesAsync(Dir);
        // The compute type comes from the seeded bundle's ComputeType, not from the request, which
        // names only the bundle id.
        Assert.Equal((id, "alice", "STANDARD"), (listed.Single().WorkspaceId, listed.Single().UserName, listed.Single().WorkspaceProperties.ComputeTypeName?.Value));
        Assert.Equal(WorkspaceState.AVAILABLE, listed.Single().State);

        var row = AddRow(id);
        // Five minutes keeps REBOOTING visible for the following checks. The reboot change cannot
        // settle before then.
        StandInState.TransitionDelay = TimeSpan.FromMinutes(5);
        Assert.Equal("OK", await f.Lifecycle.RebootBatch(Account, Region, new() { new RebootRequest { WorkspaceId = id } }));
        Assert.Equal(WorkspaceState.REBOOTING, await StateOf(id));
        // A successful reboot resets the row's uptime from 12 to 0 and stamps LastReboot.
        Assert.Equal(0, Row(row).Uptime);
        Assert.NotNull(Row(row).LastReboot);

        // Back to zero so that the termination settles within the test.
        StandInState.TransitionDelay = TimeSpan.Zero;
        // A stored litigation hold refuses the termination and keeps the WorkSpace's scheduled tasks.
        using (var db = f.CreateDbContext())
        {
            db.CustomSettings.Single().EnableLitigationHold = true;
            db.DirectoryWorkspaces.Find(row).LitigationHold = true;
            // A scheduled task for the row, used to show that a refused termination keeps it and a
            // completed one removes it.
            db.PortalTasks.Add(new PortalTask { Step = 600, WorkSpaceDirectoryId = row, workspaceid = id });
            db.SaveChanges();
        }
        Assert.Equal("Litigation Hold prevented terminations", await f.Lifecycle.TerminateWorkspace(row, "tester"));
        using (var db = f.CreateDbContext())
        {
            Assert.True(db.PortalTasks.Any(x => x.WorkSpaceDirectoryId == row));
            // Only the global setting is switched off. The row's own LitigationHold stays true,
            // and the termination still succeeds.
            db.CustomSettings.Single().EnableLitigationHold = false;
            db.SaveChanges();
        }
        Assert.Equal("OK", await f.Lifecycle.TerminateWorkspace(row, "tester"));
        // After termination the WorkSpace is gone from AWS, and its row and tasks are gone from
        // the database.
        Assert.Null(await StateOf(id));
        Assert.Null(Row(row));
        using (var db = f.CreateDbContext())
            Assert.False(db.PortalTasks.Any(x => x.WorkSpaceDirectoryId == row));
    }

    [Fact]
    public async Task Reboot_OfAWorkspaceAwsDoesNotKnowReportsTheErrorAndLeavesTheRow()
    {
        Reset(Ws("ws-known0001", "AVAILABLE"));
        // The row names a WorkSpace the AWS state does not hold.
        var row = AddRow("ws-gone00001");

        // The error text begins with the AWS failure code, and neither LastReboot nor Uptime
        // changes.
        Assert.StartsWith("ResourceNotFound.Workspace", await f.Lifecycle.RebootWorkspace(row));
        Assert.Null(Row(row).LastReboot);
        Assert.Equal(12, Row(row).Uptime);
    }

    [Fact]
    public async Task AutoDelete_SimulatesWithoutMailOrTerminationAndLogsOnlyTerminationsThatSucceed()
    {
        Reset(Ws("ws-adel0002", "AVAILABLE"));
        using (var db = f.CreateDbContext())
        {
            // Turns on AutoDelete with one-day limits, enabled 100 days ago, so every seeded row
            // counts as idle or unused long enough.
            var config = db.PortalConfiguration.Single();
            (config.AutoDelete, config.AutoDeleteDays, config.AutoDeleteSafetyDays, config.AutoDeleteEnabledDate) = (true, 1, 1, DateTime.Today.AddDays(-100));
            db.CustomSettings.Single().AutoDeleteSimulate = true;
            // Last used long ago, in an account the portal does not hold, so its termination fails.
            var old = new DirectoryWorkspace { WorkSpId = "ws-adel0001", Account = "999999999999", Region = Region, DirectoryId = Dir, Username = "old-user", LastConnect = DateTime.Today.AddDays(-60) };
            // Exists both in the database and in AWS under the portal's account, so it is the only
            // row whose real termination can succeed.
            var neverUsed = new DirectoryWorkspace { WorkSpId = "ws-adel0002", Account = Account, Region = Region, DirectoryId = Dir, Username = "ws-adel0002-user", CreateDate = DateTime.Today.AddDays(-60) };
            var neverUsedElsewhere = new DirectoryWorkspace { WorkSpId = "ws-adel0004", Account = "999999999999", Region = Region, DirectoryId = Dir, Username = "never-user", CreateDate = DateTime.Today.AddDays(-60) };
            // Idle long enough to be warned; the fixture has no mail service, so a send would fail the step.
            var idle = new DirectoryWorkspace { WorkSpId = "ws-adel0003", Account = Account, Region = Region, DirectoryId = Dir, Username = "idle-user", Email = "idle@corp.test", LastConnect = DateTime.Today.AddDays(-60) };
            db.DirectoryWorkspaces.AddRange(old, neverUsed, neverUsedElsewhere, idle);
            db.SaveChanges();
            // Termination tasks for three rows, due yesterday. The idle row gets none.
            foreach (var ws in new[] { old, neverUsed, neverUsedElsewhere })
                db.PortalTasks.Add(new PortalTask { Step = 600, ActionDateTime = DateTime.Today.AddDays(-1), WorkSpaceDirectoryId = ws.DirectoryWorkspaceId, workspaceid = ws.WorkSpId });
            db.SaveChanges();
        }

        // First pass in simulation mode: ws-adel0002 must not be terminated, and the idle row is
        // logged as a simulated termination. No termination task is created for the idle row.
        await f.Lifecycle.AutoDeleteWorkSpaces();
        using (var db = f.CreateDbContext())
        {
            Assert.DoesNotContain(db.WsmLogs, x => x.Message.Contains("(ws-adel0002) during AutoDelete"));
            Assert.Contains(db.WsmLogs, x => x.WorkSpace == "ws-adel0003" && x.Message.StartsWith("AutoDelete for simulated termination"));
            Assert.DoesNotContain(db.PortalTasks, x => x.workspaceid == "ws-adel0003");
            db.CustomSettings.Single().AutoDeleteSimulate = false;
            db.SaveChanges();
        }
        // Second pass with simulation off. Only terminations that succeeded are logged. The two
        // rows in account 999999999999, which the database does not hold, fail and are left out.
        await f.Lifecycle.AutoDeleteWorkSpaces();

        using var check = f.CreateDbContext();
        var terminated = check.WsmLogs.Where(x => x.EventName == "WorkSpace Terminated").Select(x => x.WorkSpace).ToList();
        Assert.DoesNotContain("ws-adel0001", terminated);
        Assert.DoesNotContain("ws-adel0004", terminated);
        Assert.Contains("ws-adel0002", terminated);
    }

    [Fact]
    public async Task ListingADirectory_FollowsNextTokenAcrossPagesAndKeepsToTheDirectory()
    {
        // 27 WorkSpaces in the test's directory plus 3 in another directory, so that a listing
        // filtered to Dir returns only the 27.
        var mine = Enumerable.Range(1, 27).Select(i => Ws($"ws-page{i:0000}", "AVAILABLE"));
        var other = Enumerable.Range(1, 3).Select(i => Ws($"ws-othr{i:0000}", "AVAILABLE", dir: "d-9c67000002"));
        Reset(string.Join(",", mine.Concat(other)));
        var client = await f.Clients.CreateWorkSpacesClient(Account, Region);

        // WaitAsync bounds the call to 30 seconds, so a listing that keeps asking for the same
        // next token fails the test instead of hanging.
        var listed = await new AmazonWorkspacesFacade(client, new AmazonRetryStrategy(1, f.Core, Account, Region))
            .GetAllWorkspacesAsync(Dir).WaitAsync(TimeSpan.FromSeconds(30));

        // Counting distinct ids catches a page that was read twice, as well as one that was
        // skipped.
        Assert.Equal(27, listed.Select(x => x.WorkspaceId).Distinct().Count());
        Assert.All(listed, x => Assert.StartsWith("ws-page", x.WorkspaceId));
    }

    [Fact]
    public async Task RebootAndStop_ChangeOnlyWorkspacesInAStateThatAllowsIt()
    {
        // Covers four cases: AVAILABLE and STOPPED for reboot, and an AVAILABLE WorkSpace in each
        // running mode for stop.
        Reset(string.Join(",", Ws("ws-avail0001", "AVAILABLE"), Ws("ws-stopd0001", "STOPPED", "AUTO_STOP"),
            Ws("ws-autos0001", "AVAILABLE", "AUTO_STOP"), Ws("ws-alwon0001", "AVAILABLE")));
        // A long delay keeps the REBOOTING and STOPPING states visible.
        StandInState.TransitionDelay = TimeSpan.FromMinutes(5);
        var available = AddRow("ws-avail0001");
        var stopped = AddRow("ws-stopd0001");

        await f.Lifecycle.RebootBatch(Account, Region, new() { new RebootRequest { WorkspaceId = "ws-avail0001" }, new RebootRequest { WorkspaceId = "ws-stopd0001" } });
        await f.Lifecycle.StopWorkspace(AddRow("ws-autos0001"));
        await f.Lifecycle.StopWorkspace(AddRow("ws-alwon0001"));

        Assert.Equal(WorkspaceState.REBOOTING, await StateOf("ws-avail0001"));
        Assert.NotNull(Row(available).LastReboot);
        // Rebooting a STOPPED WorkSpace leaves it STOPPED, and its row gets no LastReboot.
        Assert.Equal(WorkspaceState.STOPPED, await StateOf("ws-stopd0001"));
        Assert.Null(Row(stopped).LastReboot);
        Assert.Equal(WorkspaceState.STOPPING, await StateOf("ws-autos0001"));
        // Stopping an ALWAYS_ON WorkSpace leaves it AVAILABLE; only the AUTO_STOP one moves to
        // STOPPING.
        Assert.Equal(WorkspaceState.AVAILABLE, await StateOf("ws-alwon0001"));
    }

    [Fact]
    public async Task UnknownWorkspace_GivesTheAwsNotFoundError()
    {
        Reset(Ws("ws-known0001", "AVAILABLE"));
        var client = await f.Clients.CreateWorkSpacesClient(Account, Region);

        // The batch call does not throw for an unknown id. It reports the id with its error code
        // among the failed requests.
        var batch = await client.RebootWorkspacesAsync(new RebootWorkspacesRequest { RebootWorkspaceRequests = new() { new RebootRequest { WorkspaceId = "ws-gone00001" } } });
        Assert.Equal(("ws-gone00001", "ResourceNotFound.Workspace"), (batch.FailedRequests.Single().WorkspaceId, batch.FailedRequests.Single().ErrorCode));

        // The lifecycle call passes the SDK exception on, with the exception's name as its error
        // code.
        var error = await Assert.ThrowsAsync<ResourceNotFoundException>(() => f.Lifecycle.ModifyWorkspaceProperties(
            new ModifyWorkspacePropertiesRequest { WorkspaceId = "ws-gone00001", WorkspaceProperties = new WorkspaceProperties { RunningMode = RunningMode.AUTO_STOP } },
            Account, Region));
        Assert.Equal("ResourceNotFoundException", error.ErrorCode);
        // The failed calls leave the known WorkSpace untouched.
        Assert.Equal(WorkspaceState.AVAILABLE, await StateOf("ws-known0001"));
    }

    [Fact]
    public async Task AdvisorMetrics_AreStatisticsComputedFromTheDataPointsHeld()
    {
        var now = DateTime.UtcNow;
        // The start of the UTC hour two hours ago. This whole one-hour bucket lies in the past and
        // inside the one-day lookback.
        var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(-2);
        string Metric(string name, string ws, params (DateTime At, double Value)[] points) =>
            $$"""{ "Namespace": "AWS/WorkSpaces", "MetricName": "{{name}}", "Dimensions": [ { "Name": "WorkspaceId", "Value": "{{ws}}" } ], "Points": [ {{string.Join(",", points.Select(p => $$"""{ "Timestamp": "{{p.At:O}}", "Value": {{p.Value}} }"""))}} ] }""";
        // The expected values come from these points. CPUUsage gives 30, the average of 20 and 40;
        // the point three days back lies outside the lookback, and ws-other0001 differs in its
        // WorkspaceId dimension. ConnectionFailure gives 3, which is 1 + 2. Unhealthy gives 1 from
        // 0, 1 and 0.
        Reset(metrics: string.Join(",",
            Metric("CPUUsage", "ws-advis0001", (hour.AddMinutes(10), 20), (hour.AddMinutes(40), 40), (hour.AddDays(-3), 90)),
            Metric("CPUUsage", "ws-other0001", (hour.AddMinutes(10), 99)),
            Metric("ConnectionFailure", "ws-advis0001", (hour.AddMinutes(5), 1), (hour.AddMinutes(50), 2)),
            Metric("Unhealthy", "ws-advis0001", (hour.AddMinutes(5), 0), (hour.AddMinutes(15), 1), (hour.AddMinutes(25), 0))));
        var service = new AmazonCloudWatchService(f, f.Core, f.Logging, f.Clients);

        var metrics = await service.GetMetricsAsync(
            new WorkSpaceAdvisorRequest { WorkspaceId = "ws-advis0001", LookbackPeriod = TimeSpan.FromDays(1), MetricPeriod = TimeSpan.FromHours(1) },
            Account, Region);

        (DateTimeOffset, double) Only(string name) => (metrics[name].Points.Single().TimestampUtc, metrics[name].Points.Single().Value);
        Assert.Equal((new DateTimeOffset(hour), 30d), Only("CPUUsage"));
        Assert.Equal((new DateTimeOffset(hour), 3d), Only("ConnectionFailure"));
        Assert.Equal((new DateTimeOffset(hour), 1d), Only("Unhealthy"));
        // A metric with no points held still appears in the result, with an empty list.
        Assert.Empty(metrics["MemoryUsage"].Points);
    }

    [Fact]
    public async Task RebootScan_RebootsDueRowsOnceAndKeepsThemOnTheNextDayThroughTheHourlyResync()
    {
        // A directory of its own, so the resync finds no other test's desktops.
        const string dir = "d-9c67000029";
        // The three WorkSpaces are AUTO_STOP and DISCONNECTED, in their own directory.
        Reset(string.Join(",", new[] { "ws-sched0001", "ws-sched0002", "ws-sched0003" }.Select(id => Ws(id, "AVAILABLE", "AUTO_STOP", dir))));
        var now = DateTime.UtcNow;
        // The current minute plus three minutes. All schedules use this time of day, so it is the
        // slot in play for this scan.
        var due = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(3);
        DirectoryWorkspace Desktop(string id, string mode) => new()
        {
            WorkSpId = id, Account = Account, Region = Region, DirectoryId = dir, ConnectionState = "DISCONNECTED", RunningMode = mode
        };
        WorkspaceSchedule Schedule(string id, ScheduleRule? rule) => new()
        {
            AccountId = Account, Region = Region, DirectoryId = dir, WorkspaceId = id, Username = id + "-user",
            OverrideEnabled = rule != null, IanaTimeZone = "UTC", NextRunUtc = due, Rule = rule
        };
        var desktops = new[] { Desktop("ws-sched0001", "AUTO_STOP"), Desktop("ws-sched0002", "AUTO_STOP") };
        // An override whose run was missed (the scanner was down) and is now a day in the past.
        var missed = Desktop("ws-sched0003", "AUTO_STOP");
        // Schedules from earlier runs are removed so that the later checks with Single() and
        // Count() see only this test's rows.
        await using (var db = f.CreateDbContext())
        {
            // SQL Server reads the scan's unquoted UPDATE whatever its case; this view lets PostgreSQL do the same.
            await db.Database.ExecuteSqlRawAsync("""
                CREATE OR REPLACE VIEW directoryschedules AS SELECT "AccountId" AS accountid, "DirectoryId" AS directoryid,
                "LastWorkspaceSyncUtc" AS lastworkspacesyncutc FROM "DirectorySchedules"
                """);
            db.DirectorySchedules.RemoveRange(db.DirectorySchedules);
            db.WorkspaceSchedules.RemoveRange(db.WorkspaceSchedules);
            // LastWorkspaceSyncUtc = now means the first scan does not resync the directory.
            db.DirectorySchedules.Add(new DirectorySchedule
            {
                AccountId = Account, DirectoryId = dir, Region = Region, IanaTimeZone = "UTC", LastWorkspaceSyncUtc = now,
                Rule = new ScheduleRule { Type = ScheduleType.Daily, TimeOfDay = due.TimeOfDay }
            });
            // An override with its own daily rule, and a member that follows the directory's.
            db.WorkspaceSchedules.Add(Schedule("ws-sched0001", new ScheduleRule { Type = ScheduleType.Daily, TimeOfDay = due.TimeOfDay }));
            db.WorkspaceSchedules.Add(Schedule("ws-sched0002", null));
            var late = Schedule("ws-sched0003", new ScheduleRule { Type = ScheduleType.Daily, TimeOfDay = due.TimeOfDay });
            // This override's next run lies a day in the past.
            late.NextRunUtc = due.AddDays(-1);
            db.WorkspaceSchedules.Add(late);
            db.DirectoryWorkspaces.AddRange(desktops.Append(missed));
            await db.SaveChangesAsync();
        }
        var service = new WorkspacesRebootService(f, f.Core, null, null, f.Lifecycle, f.Logging, f.Clients, null);

        // The first scan reboots both due desktops but not the one whose run was a day back.
        await service.ScanAndEnqueueDirectoryAsync(Account, dir);
        Assert.All(desktops, d => Assert.NotNull(Row(d.DirectoryWorkspaceId).LastReboot));
        Assert.Null(Row(missed.DirectoryWorkspaceId).LastReboot);
        await using (var db = f.CreateDbContext())
        {
            // Clears LastReboot, so that the second scan's reboots can be told apart from the
            // first scan's.
            await db.DirectoryWorkspaces.Where(x => x.DirectoryId == dir).ExecuteUpdateAsync(x => x.SetProperty(w => w.LastReboot, (DateTime?)null));
            // The next scan claims the hourly resync.
            await db.DirectorySchedules.ExecuteUpdateAsync(x => x.SetProperty(d => d.LastWorkspaceSyncUtc, now.AddHours(-2)));
        }
        // The second scan runs in the same slot. The two desktops rebooted before have moved on to
        // tomorrow and are not rebooted again.
        await service.ScanAndEnqueueDirectoryAsync(Account, dir);

        Assert.All(desktops, d => Assert.Null(Row(d.DirectoryWorkspaceId).LastReboot));
        // The resync brought the missed override back to its next slot, where it is rebooted again.
        Assert.NotNull(Row(missed.DirectoryWorkspaceId).LastReboot);
        await using var check = f.CreateDbContext();
        Assert.True(check.DirectorySchedules.Single().LastWorkspaceSyncUtc > now.AddHours(-1));
        // After the scans and the resync, all three schedules have their next run at the same time
        // tomorrow.
        Assert.All(check.WorkspaceSchedules, ws => Assert.Equal(due.AddDays(1), ws.NextRunUtc));
        Assert.Equal(3, check.WorkspaceSchedules.Count());

        // A lookup that fails (here no portal configuration) leaves the schedule rows alone.
        var config = check.PortalConfiguration.AsNoTracking().Single();
        // ExecuteDeleteAsync removes the row in the database without tracking it. The Add in
        // finally inserts the saved copy again, with the same Id.
        await check.PortalConfiguration.ExecuteDeleteAsync();
        try { await service.SyncDirectoryWorkspacesAsync(Account, dir, Region); }
        finally { check.PortalConfiguration.Add(config); await check.SaveChangesAsync(); }
        // The failed sync neither adds nor drops schedule rows.
        Assert.Equal(3, check.WorkspaceSchedules.Count());
    }
}
