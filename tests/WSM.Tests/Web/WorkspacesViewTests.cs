/*
 * Renders the workspace and schedule pages over data seeded in two places: rows in WsmContext and
 * AWS state loaded into StandInState, which the AWS services read. Each test calls Seed first.
 * Render goes through ViewRendering.RenderAsync and adds a fixed NameIdentifier claim, and
 * optional roles such as SuperAdmin widen what the user may do. Post actions are checked by
 * binding form fields into a view model or passing a DTO, then reading the database or the AWS
 * service back. StandInState is static and reset by every Seed, so the Collection attribute keeps
 * this class from running in parallel with others in that collection.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using AwsStandIn;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.Dto;
using Models.Enums;
using Models.Filtering;
using Services.AmazonWsm;
using Services.Validators;
using WSM.Controllers;
using WSM.ViewModels.Schedule;
using WSM.ViewModels.Workspaces;

namespace WSM.Tests.Web;

public class WorkspacesViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_workspaces";
}

/// <summary>
/// The workspace and schedule pages, each rendered from its action with data put in through the
/// context and the AWS stand-in.
/// </summary>
[Collection("AWS stand-in")]
public class WorkspacesViewTests : IClassFixture<WorkspacesViewFactory>
{
    private const string Account = "123456789012";
    private const string Region = "eu-west-1";
    private readonly WorkspacesViewFactory _factory;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own eight-character
    /// suffix. Ids and names built from it do not collide in the shared database.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..8];

    public WorkspacesViewTests(WorkspacesViewFactory factory) => _factory = factory;

    /// <summary>
    /// Each use creates a new context, which the caller disposes.
    /// </summary>
    private IDbContextFactory<WsmContext> Db => _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>();

    private Task<string> Render<TController>(string action, Func<TController, Task<IActionResult>> call, params string[] roles) where TController : Controller
        => ViewRendering.RenderAsync<TController>(_factory.Services, action, c =>
        {
            // The column configuration is read by the user's id, which the helper's user lacks.
            c.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity(
                c.User.Claims.Append(new Claim(ClaimTypes.NameIdentifier, "0f8fad5b-d9cb-469f-a165-70867728950e")), "Test"));
            return call(c);
        }, roles: roles);

    /// <summary>The settings rows, the master account, a directory, a bundle and one workspace, here and in the stand-in.</summary>
    private async Task<DirectoryWorkspace> Seed()
    {
        await using var db = await Db.CreateDbContextAsync();
        // An existing configuration row is reused. The flags below are set on every call, so each
        // test sees tag names on, geolocation off and CloudWatch off whatever ran before.
        var config = await db.PortalConfiguration.FirstOrDefaultAsync();
        if (config == null)
        {
            config = new PortalConfiguration { Id = Guid.NewGuid(), ADPwd = "x", ADUser = "svc", FQDN = "corp.example.com", NetBiosName = "CORP", Region = Region, TenantId = "1" };
            db.PortalConfiguration.Add(config);
        }
        config.TagNames = true;
        config.GeoLocationEnabled = false;
        config.DisableCloudWatch = true;
        // The custom settings and the master account are added only once per database, while the
        // directory, bundle and workspace rows are added for each run.
        if (!await db.CustomSettings.AnyAsync())
            db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 7, DisplayUsername = true, DisplayRealName = true, TenantId = "1" });
        if (!await db.AWSAccounts.AnyAsync(x => x.AccountId == Account))
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, Account = "Main", AliasName = "main", MasterAccount = true, DefaultRegion = Region, TenantId = "1" });
        db.Directories.Add(new global::Models.Directory { DirectoryId = "d-" + _run, DirectoryName = "corp-" + _run, DirectoryRegion = Region, AccountId = Account, TenantId = "1", UpdateTime = DateTime.Now });
        db.Bundles.Add(new Bundle { BundleId = "wsb-" + _run, Name = "Bundle-" + _run, AccountId = Account, Region = Region, Owner = "Amazon", ComputeType = "STANDARD", TenantId = "1", UpdateTime = DateTime.Now });
        var ws = new DirectoryWorkspace
        {
            WorkSpId = "ws-" + _run, Account = Account, Region = Region, DirectoryId = "d-" + _run, Username = "user" + _run,
            ComputerName = "PC-" + _run, Protocol = "PCOIP", RootVolume = 80, UserVolume = 50, Reboothour = 3, RunningMode = "AUTO_STOP",
            State = "AVAILABLE", BundleId = "wsb-" + _run, TenantId = "1", Updatetime = DateTime.Now
        };
        db.DirectoryWorkspaces.Add(ws);
        // Saving assigns ws.DirectoryWorkspaceId, which the tests pass to the actions.
        await db.SaveChangesAsync();

        // Reset replaces the AWS state with one account and region holding the seeded workspace, a
        // bundle whose compute type is POWERPRO, and a CostCentre tag on the workspace. In the $$
        // raw string, {{...}} interpolates and single braces stay literal JSON.
        StandInState.Reset($$"""
        { "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
            "Workspaces": [ { "WorkspaceId": "ws-{{_run}}", "DirectoryId": "d-{{_run}}", "UserName": "user{{_run}}", "State": "AVAILABLE",
                              "BundleId": "wsb-{{_run}}", "ComputerName": "PC-{{_run}}",
                              "WorkspaceProperties": { "RunningMode": "AUTO_STOP", "ComputeTypeName": "STANDARD", "Protocols": [ "PCOIP" ] } } ],
            "WorkspaceBundles": [ { "BundleId": "wsb-{{_run}}", "Name": "Bundle-{{_run}}", "Owner": "AMAZON", "ComputeType": { "Name": "POWERPRO" }, "State": "AVAILABLE" } ],
            "Tags": { "ws-{{_run}}": [ { "Key": "CostCentre", "Value": "cc-{{_run}}" } ] }
        } } } } }
        """);
        StandInState.TransitionDelay = TimeSpan.Zero;
        return ws;
    }

    [Fact]
    public async Task WorkspaceDialogsRenderTheWorkspaceAndTheirChoices()
    {
        var ws = await Seed();
        var id = ws.DirectoryWorkspaceId;

        var mode = await Render<WorkspacesController>("ChangeMode", c => c.ChangeMode(id));
        Assert.Contains(ws.WorkSpId, mode);
        Assert.Contains("AUTO_STOP", mode);

        Assert.Contains("Bundle-" + _run, await Render<WorkspacesController>("Migrate", c => c.Migrate(id)));
        // The workspace's reboot hour, 3, is the preselected option.
        Assert.Contains("value=\"3\" selected", await Render<WorkspacesController>("ChangeRebootHour", c => c.ChangeRebootHour(id)));
        Assert.Contains("value=\"WSP\"", await Render<WorkspacesController>("ChangeProtocol", c => c.ChangeProtocol(id)));
        Assert.Contains("POWERPRO", await Render<WorkspacesController>("ChangeType", c => c.ChangeType(id)));

        var volume = await Render<WorkspacesController>("ChangeVolume", c => c.ChangeVolume(id));
        Assert.Contains("80 GiB", volume);
        // The page shows the current root volume of 80 GiB and offers 500 as a size.
        Assert.Contains("value=\"500\"", volume);

        Assert.Contains(ws.WorkSpId, await Render<WorkspacesController>("ChangeVirtualization", c => c.ChangeVirtualization(id)));
        Assert.Contains(ws.WorkSpId, await Render<WorkspacesController>("ScheduleWorkspaceTermination", c => c.ScheduleWorkspaceTermination(id)));
        Assert.Contains("name=\"DirectoryWorkSpaceId\" value=\"" + id + "\"", await Render<WorkspacesController>("CreateWorkSpaceImage", c => c.CreateWorkSpaceImage(id)));

        // An id with no row gives the not-found message.
        Assert.Contains("was not found", await Render<WorkspacesController>("ViewWorkspaceDetails", c => c.ViewWorkspaceDetails(-1)));
        await using (var db = await Db.CreateDbContextAsync())
        {
            // This workspace's account is not among the seeded ones, so its details page reports
            // the workspace as unavailable.
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace { WorkSpId = "ws-orphan" + _run, Account = "999999999999", Region = Region, TenantId = "1", Updatetime = DateTime.Now });
            await db.SaveChangesAsync();
        }
        var orphan = (await Db.CreateDbContextAsync()).DirectoryWorkspaces.Single(x => x.WorkSpId == "ws-orphan" + _run).DirectoryWorkspaceId;
        Assert.Contains("unavailable", await Render<WorkspacesController>("ViewWorkspaceDetails", c => c.ViewWorkspaceDetails(orphan)));
    }

    [Fact]
    public async Task TagsBulkProcessGraphsAndLocationRenderTheirData()
    {
        var ws = await Seed();
        var id = ws.DirectoryWorkspaceId;
        int tagNameId;
        await using (var db = await Db.CreateDbContextAsync())
        {
            var name = new TagName { Name = "Dept-" + _run, FixedValues = true };
            db.TagNames.Add(name);
            await db.SaveChangesAsync();
            db.TagValues.Add(new TagValue { TagNameId = name.Id, Value = "Sales-" + _run });
            // The process row's ComputeTypeName holds the workspace's computer name, which
            // ProcessGraph is called with below. It is dated 09:00 today, so it falls on the date
            // the graph is asked for.
            db.WorkspaceProcesses.Add(new WorkSpaceProcess { ComputeTypeName = ws.ComputerName, ProcessName = "excel.exe", ProcessorUsage = 77, MemoryUsage = 123456, CreatedDate = DateTime.Today.AddHours(9) });
            await db.SaveChangesAsync();
            tagNameId = name.Id;
        }

        var tags = await Render<WorkspacesController>("ManageTags", c => c.ManageTags(id, tagNameId));
        Assert.Contains("cc-" + _run, tags);
        Assert.Contains("Dept-" + _run, tags);
        Assert.Contains("Sales-" + _run, tags);
        Assert.Contains("Sales-" + _run, await Render<WorkspacesController>("UpdateTagValueDropdown", c => c.UpdateTagValueDropdown(tagNameId)));

        // The bulk page is rendered as SuperAdmin. It lists the chosen workspace's bundle, offers
        // Schedule Termination and posts the selected ids back as indexed fields.
        var bulk = await Render<WorkspacesController>("ProcessSelected", c => c.ProcessSelected(new List<int> { id }), "SuperAdmin");
        Assert.Contains("Bundle-" + _run, bulk);
        Assert.Contains("Schedule Termination", bulk);
        Assert.Contains("name=\"WorkSpacesToProcess[0]\" value=\"" + id + "\"", bulk);

        var graph = await Render<WorkspacesController>("ProcessGraph", c => c.ProcessGraph(ws.ComputerName, "excel.exe", DateTime.Today));
        Assert.Contains(">77<", graph);
        Assert.Contains(">123456<", graph);

        var sessions = await Render<WorkspacesController>("GetSessionGraphs", c => c.GetSessionGraphs(id, DateTime.Today));
        Assert.Contains(ws.WorkSpId, sessions);
        Assert.Contains("Session Latency", sessions);

        // A null address gives the no-address message. A real address meets GeoLocationEnabled,
        // which Seed set to false, so the page says lookup is disabled.
        Assert.Contains("No IP address", await Render<WorkspacesController>("GetIpLocation", c => c.GetIpLocation(null)));
        Assert.Contains("disabled", await Render<WorkspacesController>("GetIpLocation", c => c.GetIpLocation("198.51.100.7")));
    }

    [Fact]
    public async Task IndexImageAndExtensionPagesRender()
    {
        var ws = await Seed();

        // The index embeds the workspace rows as JSON with camelCase property names, such as
        // workSpId.
        var index = await Render<WorkspacesController>("Index", c => c.Index(new IndexViewModel()));
        Assert.Contains("corp-" + _run, index);
        Assert.Contains("JsonWorkspaceData", index);
        Assert.Contains("\"workSpId\"", index);

        var started = await Render<WorkspacesController>("CreateWorkSpaceImage",
            c => c.CreateWorkSpaceImage(new CreateWorkSpaceImageViewModel { DirectoryWorkSpaceId = ws.DirectoryWorkspaceId, Name = "img-" + _run, Description = "d" }));
        Assert.Contains("img-" + _run, started);
        // Creating the image answers with the chosen name and an image id beginning with wsi-.
        Assert.Contains("wsi-", started);

        var until = DateTime.Today.AddDays(10);
        // The token protects "workspace id|date", with the date in round-trip format.
        // ExtendProvision shows the workspace and that date, and a string it cannot unprotect
        // gives Extension Failed.
        var token = _factory.Services.GetRequiredService<WorkspaceIdProtection>().Protect(ws.WorkSpId + "|" + until.ToString("o"));
        var extended = await Render<WorkspacesController>("ExtendProvision", c => c.ExtendProvision(token));
        Assert.Contains(ws.WorkSpId, extended);
        Assert.Contains(until.ToLongDateString(), extended);
        Assert.Contains("Extension Failed", await Render<WorkspacesController>("ExtendProvision", c => c.ExtendProvision("not-a-token")));
    }

    [Fact]
    public async Task ChangeModePostedFromTheFormReachesTheWorkSpaceInAws()
    {
        var ws = await Seed();
        var form = new FormCollection(new() { ["DirectoryWorkspaceId"] = ws.DirectoryWorkspaceId.ToString(), ["RunningMode"] = "ALWAYS_ON" });

        var answer = await Render<WorkspacesController>("ChangeMode", async c =>
        {
            var model = new ChangeModeViewModel();
            // The form's two fields are bound into the model with validation, as a real post would
            // be.
            await c.TryUpdateModelAsync(model, "", new FormValueProvider(BindingSource.Form, form, CultureInfo.InvariantCulture));
            return await c.ChangeMode(model);
        });

        Assert.Contains("\"success\":true", answer);
        // The running mode is read back from AWS through the program's service, so the change must
        // have reached the workspace there.
        var aws = await _factory.Services.GetRequiredService<IAmazonServiceFactory>().AmazonSupportService.GetWorkSpace(Account, Region, ws.WorkSpId);
        Assert.Equal("ALWAYS_ON", aws.WorkspaceProperties.RunningMode.Value);
    }

    [Fact]
    public async Task BootMoveOfAnAlwaysOnWorkSpaceSchedulesItsJobsAndMarksIt()
    {
        var ws = await Seed();
        await using (var db = await Db.CreateDbContextAsync())
        {
            (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId))!.RunningMode = "ALWAYS_ON";
            await db.SaveChangesAsync();
        }
        // Hangfire's storage is set up when first resolved; the test host runs no job server.
        _factory.Services.GetRequiredService<JobStorage>();

        // Without the stop/start permission the boot move is refused, as the other actions are.
        Assert.Contains("\"message\":\"Bad Request\"", await Render<WorkspacesController>("ModifyWorkspace",
            c => c.ModifyWorkspace(new ModifyWorkspaceViewModel { Id = ws.WorkSpId, Action = "BOOTMOVE", SamAccount = ws.Username })));
        await using (var db = await Db.CreateDbContextAsync())
            Assert.NotEqual("BootMove", (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId))!.ConnectionState);
        var answer = await Render<WorkspacesController>("ModifyWorkspace",
            c => c.ModifyWorkspace(new ModifyWorkspaceViewModel { Id = ws.WorkSpId, Action = "BOOTMOVE", SamAccount = ws.Username }), "SuperAdmin");
        // A GET, as a link or an image sends, does not reach it.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The GET is made with the query a link would carry and is answered 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync($"/Workspaces/ModifyWorkspace?id={ws.WorkSpId}&action=STOP")).StatusCode);

        Assert.Contains("\"success\":true", answer);
        await using (var db = await Db.CreateDbContextAsync())
        {
            var row = (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId))!;
            Assert.Equal("BootMove", row.ConnectionState);

            // The monitoring job's boot move, on the job's own context, schedules the same jobs.
            row.RunningMode = "ALWAYS_ON";
            await db.SaveChangesAsync();
            using var scope = _factory.Services.CreateScope();
            var lifecycle = scope.ServiceProvider.GetRequiredService<IAmazonWorkspaceLifecycleService>();
            Assert.Equal("OK", await lifecycle.BootMove(ws.DirectoryWorkspaceId, db));
        }
    }

    [Fact]
    public async Task DetailsPageCreateImageLinkCarriesTheWorkSpaceToTheAction()
    {
        var ws = await Seed();

        var details = await Render<WorkspacesController>("ViewWorkspaceDetails", c => c.ViewWorkspaceDetails(ws.DirectoryWorkspaceId), "SuperAdmin");

        // The link passes the workspace's row id as workspaceId, followed directly by the closing
        // quote of the attribute.
        Assert.Contains("/Workspaces/CreateWorkSpaceImage?workspaceId=" + ws.DirectoryWorkspaceId + "'", details);
    }

    [Fact]
    public async Task RdpDamewareAndMsraFilesHoldOnlyTheirText()
    {
        await Seed();

        // The RDP and MSRA answers must equal these lines exactly, with nothing before or after
        // them.
        Assert.Equal("auto connect:i:1\nfull address:s:PC-1\n", await Render<WorkspacesController>("Rdp", c => Task.FromResult(c.Rdp("PC-1"))));
        Assert.Equal("C:\\Windows\\System32\\msra.exe /offerRA PC-1\n", await Render<WorkspacesController>("MSRA", c => Task.FromResult(c.MSRA("PC-1"))));
        // The Dameware line ends with the machine name, the configuration's NetBIOS name CORP, and
        // an empty user and password.
        Assert.EndsWith("-m:PC-1 -d:CORP -u: -p:\n", await Render<WorkspacesController>("Dameware", c => c.Dameware("PC-1")));
    }

    [Fact]
    public async Task WorkSpacesExportHasTheWorkSpaceColumns()
    {
        var ws = await Seed();

        // This call goes to RenderAsync directly rather than through Render, so the fixed
        // NameIdentifier claim is not added, and it passes an extra argument.
        var csv = await ViewRendering.RenderAsync<WorkspacesController>(_factory.Services, "GenerateWorkspaceExport",
            c => c.GenerateWorkspaceExport(new WorkspaceDataRequest()), "superadmin@portal.example");

        Assert.StartsWith("Account,Region,Computer Name,WorkSpace ID,", csv);
        // The seeded workspace's row begins with account, region, computer name and workspace id,
        // in the header's column order.
        Assert.Contains($"{Account},{Region},PC-{_run},ws-{_run},", csv);
    }

    [Fact]
    public async Task SchedulePagesRenderAndTheirPostsReachTheirTables()
    {
        var ws = await Seed();
        var directoryId = "d-" + _run;

        var rebuild = await Render<ScheduleController>("Rebuild", c => c.Rebuild());
        Assert.Contains("Bundle-" + _run, rebuild);
        Assert.Contains("name=\"RebuildTime\"", rebuild);
        // Removing the scheduled rebuilds posts a form with its token; a GET, as a link or an image sends, does not reach it.
        Assert.Matches("<form method=\"post\" class=\"mb-3\" action=\"/Schedule/RemoveScheduledRebuild\"><button[^>]*>Remove Scheduled Rebuilds</button><input name=\"__RequestVerificationToken\"", rebuild);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync("/Schedule/RemoveScheduledRebuild")).StatusCode);
        Assert.Contains("Bundle-" + _run, await Render<ScheduleController>("Start", c => c.Start()));
        Assert.Contains("have been scheduled", await Render<ScheduleController>("RebuildQueued", c => c.RebuildQueued()));
        Assert.Contains("have been scheduled", await Render<ScheduleController>("StartQueued", c => c.StartQueued()));

        // A weekly rule for Tuesday at 04:30 in Europe/Dublin is posted for the directory, with
        // null as the second argument.
        await Render<ScheduleController>("UpsertDirectory", c => c.UpsertDirectory(new DirectoryScheduleDto
        {
            AccountId = Account, DirectoryId = directoryId, Region = Region, IanaTimeZone = "Europe/Dublin",
            Type = ScheduleType.Weekly, TimeOfDay = new TimeSpan(4, 30, 0), DayOfWeek = DayOfWeek.Tuesday
        }, null));
        await using (var db = await Db.CreateDbContextAsync())
            Assert.Equal(DayOfWeek.Tuesday, db.DirectorySchedules.Include(x => x.Rule).Single(x => x.DirectoryId == directoryId).Rule.DayOfWeek);

        var list = await Render<ScheduleController>("Index", c => c.Index(null, null));
        Assert.Contains("corp-" + _run, list);
        var schedule = await Render<ScheduleController>("Index", c => c.Index(Account, directoryId));
        Assert.Contains("value=\"Europe/Dublin\"", schedule);
        Assert.Contains("value=\"04:30\"", schedule);
        Assert.Contains("value=\"Tuesday\" selected", schedule);

        Assert.Contains("corp-" + _run, await Render<ScheduleController>("WorkSpacesStartSchedules", c => c.WorkSpacesStartSchedules(Account, directoryId)));
        // A monthly start schedule for day 15 at 07:45 with a 3-hour auto-stop is posted. The page
        // confirms it, and the row must hold those three values.
        var saved = await Render<ScheduleController>("WorkSpacesStartSchedules", c => c.WorkSpacesStartSchedules(new StartScheduleVm
        {
            SelectedAccountId = Account, SelectedDirectoryId = directoryId, Enabled = true, FrequencyType = "Monthly", DayOfMonth = 15,
            StartTime = "07:45", AutoStopTimeoutHours = 3
        }));
        Assert.Contains("Schedule saved successfully.", saved);
        Assert.Contains("value=\"07:45\"", saved);
        await using (var db = await Db.CreateDbContextAsync())
        {
            var row = db.WorkSpacesStartSchedules.Single(x => x.DirectoryId == directoryId);
            Assert.Equal(("07:45", 15, 3), (row.StartTime, row.DayOfMonth, row.AutoStopTimeoutHours));
        }
    }

    [Fact]
    public async Task ScheduledRebuildAndStartFormsSendTheBundleIdTheServiceFiltersOn()
    {
        await Seed();
        // Both forms' bundle options carry the bundle id as their value and show the name with the
        // id in brackets.
        Assert.Contains($"<option value=\"wsb-{_run}\">Bundle-{_run} (wsb-{_run})</option>", await Render<ScheduleController>("Rebuild", c => c.Rebuild()));
        Assert.Contains($"<option value=\"wsb-{_run}\">Bundle-{_run} (wsb-{_run})</option>", await Render<ScheduleController>("Start", c => c.Start()));

        // The posted BundleName holds the bundle id. The log reports one rebuild, the single
        // workspace Seed put on that bundle.
        await Render<ScheduleController>("Rebuild", c => c.Rebuild(new ScheduleRebuildViewModel { BundleName = "wsb-" + _run }));
        await using var db = await Db.CreateDbContextAsync();
        Assert.Contains(db.WsmLogs, x => x.Message.StartsWith($"1 WorkSpace rebuild(s) scheduled for bundle wsb-{_run}"));
    }

    [Fact]
    public async Task AWorkspaceOverrideKeepsAPostedDailyRule()
    {
        var ws = await Seed();
        // The directory gets a weekly rule for Sunday at 03:00, and the workspace's override posts
        // a daily rule for 22:15.
        await Render<ScheduleController>("UpsertDirectory", c => c.UpsertDirectory(new DirectoryScheduleDto
            { AccountId = Account, DirectoryId = ws.DirectoryId, Region = Region, Type = ScheduleType.Weekly, TimeOfDay = new TimeSpan(3, 0, 0), DayOfWeek = DayOfWeek.Sunday }, null));
        await Render<ScheduleController>("UpsertWorkspace", c => c.UpsertWorkspace(new WorkspaceScheduleDto
            { AccountId = Account, DirectoryId = ws.DirectoryId, Region = Region, WorkspaceId = ws.WorkSpId, OverrideEnabled = true, Type = ScheduleType.Daily, TimeOfDay = new TimeSpan(22, 15, 0) }, null));

        await using var db = await Db.CreateDbContextAsync();
        var row = db.WorkspaceSchedules.Include(x => x.Rule).Single(x => x.WorkspaceId == ws.WorkSpId);
        Assert.Equal(ScheduleType.Daily, row.Rule.Type);
        // A daily rule's next run is always less than a day away, while the directory's weekly
        // Sunday rule could be up to a week away, so this shows the override's rule was kept.
        Assert.True(row.NextRunUtc < DateTime.UtcNow.AddDays(1));
    }
}
