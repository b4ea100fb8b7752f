/*
 * Integration tests start the web program in memory over a freshly seeded database and call it
 * through HTTP. ApiFactory resets its database, adds one portal configuration and one directory
 * workspace, and only then lets the base factory build the host. The API tests cover key checks,
 * heartbeat and stats ingestion, and the information, action and provisioning endpoints. A derived
 * factory launches a Python licensing server on a free port and points the program at it. Its
 * tests run serially in their own collection and cover the licence redirect, a script download,
 * charge import and diagnostics upload.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

/// <summary>
/// The program's own start over a fresh database holding one portal configuration, whose Id is the
/// API key the API controllers compare against.
/// </summary>
public class ApiFactory : WsmFactory
{
    /// <summary>
    /// Generated once per factory. The tests send it back in a header, a query string or a JSON
    /// body.
    /// </summary>
    public Guid ApiKey { get; } = Guid.NewGuid();

    protected override string Database => "wsm_test_api";

    /// <summary>
    /// Seeding runs before the base configuration, so the rows exist by the time the program starts
    /// and reads them.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            db.Database.EnsureDeleted();
            db.Database.EnsureCreated();
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = ApiKey, ADUser = "svc", ADPwd = "x", FQDN = "corp.test", NetBiosName = "CORP", Region = "eu-west-2", DisableScheduler = true,
            });
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace
            {
                WorkSpId = "ws-api00001", ComputerName = "WSAMZN-API1", Username = "apiuser", State = "AVAILABLE", DirectoryId = "d-api0000001",
            });
            db.SaveChanges();
        }

        base.ConfigureWebHost(builder);
    }

    /// <summary>
    /// Uses the host's own context factory, so reads see what the program wrote. Accessing Services
    /// starts the host if it is not running yet.
    /// </summary>
    public async Task<WsmContext> Db() =>
        await Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
}

/// <summary>One short test a job for the API controllers, through HTTP to the program's own start.</summary>
public class ApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;
    private readonly HttpClient _client;

    public ApiTests(ApiFactory factory)
    {
        _factory = factory;
        // Redirects are not followed, so tests see the status code and Location that the program
        // itself returns.
        _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    [Fact]
    public async Task AgentHeartbeatWithTheKeyStampsTheWorkspaceAndWithoutItIsRefused()
    {
        var body = new { InstanceId = "ws-api00001", MachineName = "WSAMZN-API1" };
        var refused = new HttpRequestMessage(HttpMethod.Post, "/api/Agent/Heartbeat") { Content = JsonContent.Create(body) };
        refused.Headers.Add("X-WSM-Agent-Key", Guid.NewGuid().ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(refused)).StatusCode);

        var accepted = new HttpRequestMessage(HttpMethod.Post, "/api/Agent/Heartbeat") { Content = JsonContent.Create(body) };
        accepted.Headers.Add("X-WSM-Agent-Key", _factory.ApiKey.ToString());
        Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(accepted)).StatusCode);

        // A fresh context reads the workspace after the request, and a set AgentTimestamp shows
        // the accepted heartbeat was stored.
        await using var db = await _factory.Db();
        Assert.NotNull((await db.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == "ws-api00001")).AgentTimestamp);
    }

    [Fact]
    public async Task PostedStatReachesTheStatsTableAndItsUptimeTheWorkspaceThroughTheQueueWorkers()
    {
        var response = await _client.PostAsJsonAsync("/api/Stats/Post",
            new { ComputeTypeName = "WSAMZN-API1", Username = "statuser", ProcessorCount = 2, ProcessorInUse = 42, MemoryInUse = 61, InstanceId = "ws-api00001", Uptime = 36.5, OsVersion = "10.0.20348" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        // The Stats worker (a hosted service of the program) flushes its batch within its interval,
        // then hands the computer name to the post-processing worker, which copies the uptime.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        DirectoryWorkspace workspace = null;
        // Polls every half second with a fresh, untracked read until Uptime appears or 90 seconds
        // pass. On timeout, Uptime is still null and the final assertion fails.
        while (workspace?.Uptime == null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            await using var db = await _factory.Db();
            workspace = await db.DirectoryWorkspaces.AsNoTracking().SingleAsync(x => x.WorkSpId == "ws-api00001");
        }

        await using var read = await _factory.Db();
        // The stats row is found by the computer name that was sent as ComputeTypeName.
        var stat = await read.Stats.AsNoTracking().SingleAsync(x => x.ComputeTypeName == "WSAMZN-API1");
        Assert.Equal((42, 61L, "statuser"), (stat.ProcessorInUse, stat.MemoryInUse, stat.Username));
        Assert.Equal((36.5, "10.0.20348"), (workspace.Uptime, workspace.OsVersion));
    }

    [Fact]
    public async Task ActionsCheckTheApiKeyThenTheWorkspace()
    {
        // Both calls name an unknown workspace, so a bad key stops at the key check and a good key
        // goes on to the workspace check. The replies are JSON-encoded strings, which is why the
        // expected text has inner quotes.
        async Task<string> Reboot(string key) => await (await _client.PostAsync(
            $"/api/Actions/RebootWorkSpace?apiKey={key}&samAccount=apiuser&workSpaceId=ws-unknown&requester=tests", null)).Content.ReadAsStringAsync();

        Assert.Equal("\"Invalid API key\"", await Reboot(Guid.NewGuid().ToString()));
        // The key is sent upper-cased, so it is accepted only if the comparison ignores case.
        Assert.Equal("\"Workspace could not be found\"", await Reboot(_factory.ApiKey.ToString().ToUpperInvariant()));
    }

    [Fact]
    public async Task InformationAnswersTheUsersWorkspacesOnlyWithTheKey()
    {
        // GetStringAsync throws on an error status, so the Forbidden text must arrive with a
        // success status.
        Assert.Equal("\"Forbidden\"", await _client.GetStringAsync($"/api/Information/GetUserInformation?apiKey={Guid.NewGuid()}&username=apiuser"));

        var information = await _client.GetStringAsync($"/api/Information/GetUserInformation?apiKey={_factory.ApiKey}&username=apiuser");
        Assert.Contains("ws-api00001", information);
        Assert.Contains("WSAMZN-API1", information);
    }

    [Fact]
    public async Task LitigationHoldListCarriesThePortalsOwnFieldsOfTheWorkSpace()
    {
        await using (var db = await _factory.Db())
        {
            // A second workspace on litigation hold is saved through its own context before the
            // HTTP call.
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace
            {
                WorkSpId = "ws-api00002", Region = "eu-west-2", AP = 12.5, AM = 40, AutoChangePending = true, ChangeTypeTo = "POWER",
                SecondaryWorkSpace = true, Reboothour = 4, LitigationHold = true,
            });
            await db.SaveChangesAsync();
        }

        var list = await _client.GetStringAsync($"/api/Information/GetWorkSpacesOnLitigationHold?apiKey={_factory.ApiKey}");

        // Properties come out in camelCase and in this exact order, with Reboothour written as
        // rebootHour.
        Assert.Contains("\"region\":\"eu-west-2\",\"ap\":12.5,\"am\":40,\"autoChangePending\":true,\"changeTypeTo\":\"POWER\",\"secondaryWorkSpace\":true,\"rebootHour\":4", list);
    }

    [Fact]
    public async Task SnowTerminateChecksTheApiKeyThenTheWorkspace()
    {
        // Unlike the action endpoint, this one takes the key inside the JSON body.
        async Task<string> Terminate(string key) => await (await _client.PostAsJsonAsync("/api/Snow/TerminateWorkSpace",
            new { ApiKey = key, WorkSpaceId = "ws-unknown", Directoryid = "d-api0000001" })).Content.ReadAsStringAsync();

        Assert.Equal("\"Invalid API key\"", await Terminate(Guid.NewGuid().ToString()));
        Assert.Equal("\"Workspace could not be found\"", await Terminate(_factory.ApiKey.ToString()));
    }

    [Fact]
    public async Task SnowCreateForADirectoryThePortalDoesNotHoldIsRefused()
    {
        // The directory id matches no seeded directory, so provisioning is refused with 400 and an
        // error message.
        var response = await _client.PostAsJsonAsync("/api/Snow/CreateWorkSpace",
            new { ApiKey = _factory.ApiKey.ToString(), Samaccount = "apiuser", Directoryid = "d-unknown001", Bundleid = "wsb-std00001" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Error Provisioning WorkSpaces", await response.Content.ReadAsStringAsync());
    }
}

/// <summary>
/// The licence stand-in (stubs/licence/licence_server.py), started on a free port for this class's
/// program as the licensing server. AppInfo.LicensingUrl is process-wide, so the class runs alone.
/// </summary>
public sealed class LicenceRefusingFactory : ApiFactory
{
    private readonly Process _licenceServer;
    private bool _stopped;

    public LicenceRefusingFactory()
    {
        // Binding port 0 lets the OS pick a free port. The listener stops at once so the script
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until the script is found. At the filesystem root,
        // GetDirectoryName returns null and the constructor throws.
        while (!File.Exists(Path.Combine(root, "stubs", "licence", "licence_server.py")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/licence not found above the test folder");
        // UseShellExecute false starts python3 directly as a child process, which Dispose can
        // later kill.
        _licenceServer = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "licence", "licence_server.py"), port.ToString()])
        {
            UseShellExecute = false,
        })!;
        LicensingUrl = $"http://127.0.0.1:{port}";

        // Tries to connect up to 50 times, 100 ms apart, giving the server about five seconds to
        // listen. The first successful connection returns from the constructor.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The licence stand-in did not start.");
    }

    public string LicensingUrl { get; }

    protected override string Database => "wsm_test_licence";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("AppInfo:LicensingUrl", LicensingUrl);
    }

    /// <summary>
    /// The base factory is disposed first, stopping the program before its licensing server goes
    /// away. _stopped makes repeated Dispose calls harmless.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (_stopped)
            return;
        _stopped = true;
        if (!_licenceServer.HasExited)
            _licenceServer.Kill();
        _licenceServer.Dispose();
    }
}

/// <summary>
/// Disabling parallelisation keeps this collection from running alongside other classes while the
/// process-wide licensing URL points at this server.
/// </summary>
[CollectionDefinition("Licence stand-in", DisableParallelization = true)]
public class LicenceStandInCollection : ICollectionFixture<LicenceRefusingFactory> { }

[Collection("Licence stand-in")]
public class LicenceRedirectTests(LicenceRefusingFactory factory)
{
    [Fact]
    public async Task SignedInPageOfAWsmControllerRedirectsToLicenseInvalid()
    {
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Creating the client starts the host, after which the static licensing URL must equal
        // this factory's server address.
        Assert.Equal(factory.LicensingUrl, global::Models.Helpers.AppInfo.LicensingUrl);

        var cookie = await SuperAdminCookie();

        var request = new HttpRequestMessage(HttpMethod.Get, "/Home/Index");
        request.Headers.Add("Cookie", cookie);
        var response = await client.SendAsync(request);

        // A signed-in request for an ordinary page is sent to /License/Invalid instead of being
        // served.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/License/Invalid", response.Headers.Location?.OriginalString);

        // Without the cookie the same page asks for a sign-in instead.
        var anonymous = await client.GetAsync("/Home/Index");
        Assert.Contains("/Identity/Account/Login", anonymous.Headers.Location?.OriginalString);
    }

    /// <summary>The Identity cookie for the seeded administrator, issued by the program's own sign-in.</summary>
    private async Task<string> SuperAdminCookie()
    {
        using var scope = factory.Services.CreateScope();
        // SignInManager writes its cookie into the response of the HttpContext it is given; a bare
        // DefaultHttpContext carrying the scope's services serves that role here.
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        var signIn = scope.ServiceProvider.GetRequiredService<SignInManager<WsmUser>>();
        // This must be set before SignInAsync, because outside a request there is no current
        // context to fall back on.
        signIn.Context = http;
        var user = await signIn.UserManager.FindByEmailAsync("superadmin@portal.example");
        await signIn.SignInAsync(user, isPersistent: false);
        // Keeps only the name=value part of each Set-Cookie header and joins the parts into a
        // Cookie request header.
        return string.Join("; ", http.Response.Headers.SetCookie.Select(c => c!.Split(';')[0]));
    }

    [Fact]
    public async Task TheDatabaseMaintenanceScriptDownloadsForTheSuperAdmin()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/DatabaseHealth/MaintenanceScript");
        request.Headers.Add("Cookie", await SuperAdminCookie());
        // This client follows redirects, so the content checks below are what show that the script
        // itself came back.
        var response = await factory.CreateClient().SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var script = await response.Content.ReadAsStringAsync();
        Assert.Contains("DECLARE @ExpectedDatabase sysname = N'PortalCore';", script);
        Assert.Contains("ALTER INDEX", script);
    }

    [Fact]
    public async Task TheChargeJobStoresTheVendorServersChargesAndUpdatesThemInPlace()
    {
        // CreateClient makes sure the host is running before its services are resolved.
        factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var costs = scope.ServiceProvider.GetRequiredService<global::Services.AmazonWsm.IAmazonCostOptimizerService>();
        await using var db = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
        // Clearing all charges and seeding one eu-west-2 STANDARD row with Monthly 1 lets the
        // job's result be told apart from the seed.
        db.WorkspaceCharges.RemoveRange(db.WorkspaceCharges);
        db.WorkspaceCharges.Add(new WorkspaceCharge { Region = "eu-west-2", Bundle = "STANDARD", Root = "80", User = "50", Monthly = 1, TenantId = "" });
        await db.SaveChangesAsync();

        // The job runs directly on the service with the test's own context, not through the
        // scheduler.
        await costs.GetChargeData(db);

        var charges = await db.WorkspaceCharges.AsNoTracking().Where(x => x.Bundle == "STANDARD" && x.Region == "eu-west-2").ToListAsync();
        // The seeded row now holds 35 and is still the only eu-west-2 STANDARD row, so it was
        // updated in place. Three rows in total means the job added two more.
        Assert.Equal(35m, Assert.Single(charges).Monthly);
        Assert.Equal(3, await db.WorkspaceCharges.CountAsync());
    }

    [Fact]
    public async Task TheDiagnosticsJobUploadIsTakenAndRecordedWithItsBody()
    {
        factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        // The per-port file holds one JSON line per recorded request. Counting its lines first
        // lets the test read only what this call added.
        var record = $"/tmp/wsm-licence-{new Uri(factory.LicensingUrl).Port}.jsonl";
        var before = File.Exists(record) ? File.ReadAllLines(record).Length : 0;

        // SendDiagnostics is called directly instead of waiting for its schedule.
        await scope.ServiceProvider.GetRequiredService<global::Services.ISchedulerService>().SendDiagnostics();

        // Exactly one new line must be a request to the customer diagnostic path, and its body
        // must contain a licenseId property.
        var upload = File.ReadAllLines(record).Skip(before).Select(l => System.Text.Json.JsonDocument.Parse(l).RootElement)
            .Single(x => x.GetProperty("path").GetString() == "/api/diagnostic/CustomerDiagnostic");
        Assert.Contains("\"licenseId\"", upload.GetProperty("body").GetString());
        await using var db = await scope.ServiceProvider.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
        // No error entry in the log means the program treated the upload as successful.
        Assert.False(await db.WsmLogs.AnyAsync(x => x.EventName == "Error sending diagnostic"));
    }
}
