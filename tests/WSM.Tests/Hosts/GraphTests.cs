using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Models;
using Models.Context;
using Services;
using Services.AmazonWsm;
using Services.Entra;
using User = Microsoft.Graph.Models.User;
using WSM.Tests.Database;

namespace WSM.Tests.Hosts;

/// <summary>
/// The Entra group, Intune retire and provisioning dashboard jobs through the program's Graph
/// services, against the Graph stand-in (stubs/graph) whose address, tenant, client and secret
/// stubs/graph/host.sh exports. Each test seeds its own users, groups and devices through the Graph
/// client, under names of this run, so the stand-in's state from other runs does not matter.
/// </summary>
public class GraphTests
{
    /// <summary>
    /// Eight hex digits of a new GUID, fixed for the whole test class and appended to every seeded
    /// name.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The services joined as the program joins them, over a database holding the portal's Entra
    /// settings (EntraSecret is a plain column, read back as stored) and one directory account.
    /// </summary>
    private static async Task<(PostgresFactory Db, GraphAuthProvider Auth, GraphGroupService Groups, IntuneDeviceService Intune, LoggingService Logging)> Graph(
        string name, string secret = null, string host = null)
    {
        // Each test name gets its own database, for example "wsm_test_graph_members".
        var factory = new PostgresFactory("wsm_test_graph_" + name);
        await using (var db = factory.CreateDbContext())
        {
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
            // The tenant, client id and secret come from the exported variables. The secret
            // parameter replaces the secret only, so one test can authenticate with a wrong value.
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.test", NetBiosName = "CORP", Region = "eu-west-2",
                EntraTenantId = Environment.GetEnvironmentVariable("WSM_GRAPH_TENANT"), EntraClientId = Environment.GetEnvironmentVariable("WSM_GRAPH_CLIENT_ID"),
                EntraSecret = secret ?? Environment.GetEnvironmentVariable("WSM_GRAPH_SECRET"),
            });
            db.DirectoryAccounts.Add(new DirectoryAccount { DirectoryId = "d-graph", Domain = "corp.test", Account = "svc", Password = "x", NetBios = "CORP" });
            await db.SaveChangesAsync();
        }
        var settings = new ConfigurationBuilder().AddEnvironmentVariables()
            .AddInMemoryCollection(host == null ? [] : new Dictionary<string, string> { ["Graph:BaseUrl"] = host + "/v1.0", ["Graph:AuthorityHost"] = host })
            .Build();
        var logging = new LoggingService(factory);
        // One provider serves all three services, so they share the same Entra settings from the
        // seeded database.
        var auth = new GraphAuthProvider(new ConfigurationService(factory, new AmazonCoreService(factory, settings, logging)), settings);
        return (factory, auth, new GraphGroupService(auth, factory), new IntuneDeviceService(auth, logging), logging);
    }

    /// <summary>An auto-provisioned workspace created an hour ago, as the dashboard lists them.</summary>
    private static async Task AddWorkspace(PostgresFactory db, string computerName)
    {
        await using var context = db.CreateDbContext();
        var profile = new AutoProvision { GroupName = "GroupAutoSales", AccountId = "210987654321", Region = "eu-west-2", UpdateTime = DateTime.Now };
        context.AutoProvision.Add(profile);
        await context.SaveChangesAsync();
        // The dashboard links this workspace to a managed device by ComputerName. In the dashboard
        // test, the device posted with the same name is the one reported.
        context.DirectoryWorkspaces.Add(new DirectoryWorkspace
        {
            WorkSpId = "ws-graph0001", Username = "dee", ComputerName = computerName, State = "AVAILABLE", ApProfileId = profile.Id, CreateDate = DateTime.Now.AddHours(-1),
        });
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Creates an item from raw JSON: the SDK's models leave out the properties Graph marks
    /// read-only (a managed device's name and user), which the stand-in needs to hold.
    /// </summary>
    private static async Task<string> Post(GraphServiceClient client, string path, string json)
    {
        // "{+baseurl}" is filled from the request adapter's BaseUrl. The path has no other
        // parameters, so the dictionary stays empty.
        var request = new RequestInformation(Method.POST, "{+baseurl}/" + path, new Dictionary<string, object>());
        request.SetStreamContent(new MemoryStream(Encoding.UTF8.GetBytes(json)), "application/json");
        // The raw response body is returned as a stream and disposed once the id has been read
        // from it.
        await using var created = await client.RequestAdapter.SendPrimitiveAsync<Stream>(request);
        return JsonDocument.Parse(created).RootElement.GetProperty("id").GetString();
    }

    /// <summary>
    /// The Run suffix keeps the principal name unique across runs. The SAM account name is set only
    /// where a test asks for one.
    /// </summary>
    private static Task<User> NewUser(GraphServiceClient client, string name, string samAccount = null) =>
        client.Users.PostAsync(new User { DisplayName = name, UserPrincipalName = $"{name}-{Run}@corp.example.com", OnPremisesSamAccountName = samAccount });

    [Fact]
    public async Task RemovingAUserFromAnEntraGroupLeavesTheOtherMembers()
    {
        var (_, auth, groups, _, _) = await Graph("members");
        var client = await auth.GetClientAsync();
        var ann = await NewUser(client, "ann");
        var bob = await NewUser(client, "bob", "bob" + Run);
        var group = await client.Groups.PostAsync(new Group { DisplayName = "GroupAuto-" + Run, SecurityEnabled = true, MailEnabled = false });
        // Each member is added as a $ref whose OdataId is built from the client's own BaseUrl, so
        // it points at the same host.
        foreach (var user in new[] { ann, bob })
            await client.Groups[group.Id].Members.Ref.PostAsync(new ReferenceCreate { OdataId = $"{client.RequestAdapter.BaseUrl}/directoryObjects/{user.Id}" });

        // The user is removed by principal name and the group by display name. The service must
        // resolve both itself.
        await new TestService(groups).RemoveUserFromEntraGroup(ann.UserPrincipalName, group.DisplayName);

        // Only bob remains. His user name is the d-graph account's NetBios "CORP" joined to his
        // OnPremisesSamAccountName.
        Assert.Equal(new[] { $@"CORP\bob{Run}" }, (await groups.GetGroupMembersAsync(group.Id, "d-graph")).Select(x => x.UserName));
    }

    [Fact]
    public async Task RetiringByComputerNameRetiresThatManagedDevice()
    {
        var (_, auth, _, intune, _) = await Graph("retire");
        var client = await auth.GetClientAsync();
        // The device is posted as raw JSON, because the SDK model leaves out deviceName, which the
        // retire lookup matches on.
        var device = await Post(client, "deviceManagement/managedDevices", $$"""{"deviceName":"WS-{{Run}}","managementState":"managed"}""");

        Assert.True(await intune.RetireDeviceByComputerNameAsync("WS-" + Run));
        Assert.Equal(ManagementState.RetirePending, (await client.DeviceManagement.ManagedDevices[device].GetAsync()).ManagementState);
    }

    [Fact]
    public async Task AWrongClientSecretIsLoggedAndNoDeviceIsRetired()
    {
        // The wrong secret makes the token request fail before any Graph call is made.
        var (db, _, _, intune, _) = await Graph("badsecret", secret: "not-the-secret");

        Assert.False(await intune.RetireDeviceByComputerNameAsync("WSAMZ-SALES01"));
        await using var read = db.CreateDbContext();
        // Exactly one log row must come from the device lookup, and its exception must carry the
        // expected token error code.
        var error = await read.WsmLogs.SingleAsync(x => x.Method == "GetManagedDeviceByComputerNameAsync");
        Assert.Contains("AADSTS7000215", error.DecompressedException);
        // No retire attempt is logged, because the lookup failed and there was no device to
        // retire.
        Assert.DoesNotContain(read.WsmLogs, x => x.Method == "RetireDeviceAsync");
    }

    [Fact]
    public async Task TheDashboardShowsEnrolmentAutopilotAndApps()
    {
        var (db, auth, _, _, logging) = await Graph("dashboard");
        var client = await auth.GetClientAsync();
        var user = await NewUser(client, "dee");
        // The device is tied to the user by userId. The Autopilot identity is tied to the device
        // by managedDeviceId. The app states are posted under the user with the device's id, so
        // the dashboard can join all three.
        var device = await Post(client, "deviceManagement/managedDevices",
            $$"""{"deviceName":"WSD-{{Run}}","userId":"{{user.Id}}","deviceRegistrationState":"registered","complianceState":"compliant"}""");
        await Post(client, "deviceManagement/windowsAutopilotDeviceIdentities", $$"""{"managedDeviceId":"{{device}}","enrollmentState":"enrolled"}""");
        await Post(client, $"users/{user.Id}/mobileAppIntentAndStates",
            $$"""{"id":"{{device}}","mobileAppList":[{"applicationId":"app-1","displayName":"Office","mobileAppIntent":"requiredInstall","installState":"installed"}]}""");
        await AddWorkspace(db, "WSD-" + Run);

        // The fresh database holds only the one workspace added above, so Single applies.
        var workspace = (await new ProvisioningDashboardService(db, auth, logging).GetDashboardAsync()).Workspaces.Single();

        Assert.Equal(("Ready", "registered", device, "enrolled"), (workspace.OverallStatus, workspace.Intune.RegistrationState, workspace.Intune.ManagedDeviceId, workspace.Autopilot.EnrollmentState));
        Assert.Equal("Office", workspace.Applications.Single().Name);
    }

    [Fact]
    public async Task AnUnreachableGraphHostLeavesTheWorkspaceNeedingAttention()
    {
        // Binding port 0 gets a free loopback port. Stopping the listener leaves nothing listening
        // there, so Graph calls to it fail.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var (db, auth, _, _, logging) = await Graph("unreachable", host: $"https://127.0.0.1:{port}");
        await AddWorkspace(db, "WSD-GONE");

        var workspace = (await new ProvisioningDashboardService(db, auth, logging).GetDashboardAsync()).Workspaces.Single();

        // The dashboard still returns the workspace, marking it "Attention" with "Status
        // unavailable" instead of failing.
        Assert.Equal(("Attention", "Status unavailable"), (workspace.OverallStatus, workspace.Intune.RegistrationState));
    }
}
