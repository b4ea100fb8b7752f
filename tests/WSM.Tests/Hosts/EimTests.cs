using System.Text.Json;
using AwsStandIn;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Context;
using Services;
using Services.AmazonWsm;
using Services.RateException;
using WSM.Tests.Database;

namespace WSM.Tests.Hosts;

/// <summary>
/// The termination job's EIM removal (WorkSpaceTerminator.RemoveFromEIMGroup) through the program's
/// lifecycle service over PostgreSQL, with the desktop and the EIM secret held by the AWS stand-in and
/// the EIM stand-in that stubs/eim/host.sh starts (it writes each token and call to WSM_EIM_RECORD).
/// The auto-provision profile's group is in Active Directory, which is not here: that removal fails
/// where the code catches it, and the EIM removal follows. Computer-object deletion is switched off.
/// </summary>
[Collection("AWS stand-in")]
public class EimTests
{
    private const string Account = "210987654321", Dir = "d-9c670000e1";
    private static readonly string Region = Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1";
    /// <summary>
    /// Throws with a hint rather than returning null, so a missing variable fails the test at once
    /// with a clear message.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests through stubs/test.sh.");

    /// <summary>Terminates the desktop of a new auto-provisioned user with the EIM secret given; returns the
    /// job's answer, the user, the EIM step's log messages and whether the desktop's row is still there.</summary>
    private static async Task<(string Result, string User, List<string> Logged, bool RowLeft)> Terminate(string name, string clientSecret, string tokenUrl, string accessUrl)
    {
        // Makes the AWS SDK return empty collections instead of null ones in responses the
        // termination path reads.
        Amazon.AWSConfigs.InitializeCollections = true;
        // The name gives each test its own database, for example "wsm_test_eim_removal", so the
        // tests never see each other's rows.
        var factory = new PostgresFactory("wsm_test_eim_" + name);
        // Gives a name like "eim" plus eight hex digits. It is unique per call and appears in the
        // workspace id, the username and the filter that picks this test's calls out of the shared
        // record.
        var user = "eim" + Guid.NewGuid().ToString("N")[..8];
        int row;
        await using (var db = factory.CreateDbContext())
        {
            await db.Database.EnsureDeletedAsync();
            await db.Database.EnsureCreatedAsync();
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, Account = "Test", MasterAccount = true, DefaultRegion = Region });
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.test", NetBiosName = "CORP", Region = Region, APIRetry = 2,
                AutoProvision = true, DisableDeleteComputerObject = true
            });
            db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 14, EIMSecret = "wsm/eim" });
            var profile = new AutoProvision { GroupName = @"CORP\WS-Admins", AccountId = Account, DirectoryId = Dir, Region = Region };
            db.AutoProvision.Add(profile);
            // Saved before the workspace is built, so the database has assigned profile.Id by the
            // time ApProfileId needs it.
            await db.SaveChangesAsync();
            // The database username carries the CORP\ prefix, but CallsFor matches userLogin
            // against the bare user. The tests therefore require the removal sent to EIM to use
            // the name without the domain.
            var ws = new DirectoryWorkspace { WorkSpId = "ws-" + user, Account = Account, Region = Region, DirectoryId = Dir, Username = @"CORP\" + user, ApProfileId = profile.Id };
            db.DirectoryWorkspaces.Add(ws);
            await db.SaveChangesAsync();
            // The key is read after SaveChangesAsync, once the database has generated it.
            row = ws.DirectoryWorkspaceId;
        }

        var secret = JsonSerializer.Serialize(new { EIMGrantType = "client_credentials", EIMClientId = Env("WSM_EIM_CLIENT_ID"), EIMSecret = clientSecret, BearerTokenUrl = tokenUrl, AccessTokenUrl = accessUrl });
        // A $$ raw string keeps single braces as literal JSON, and only double-braced expressions
        // are interpolated.
        StandInState.Reset($$"""
            { "DefaultAccount": "{{Account}}", "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
              "WorkspaceDirectories": [ { "DirectoryId": "{{Dir}}", "State": "REGISTERED", "SubnetIds": [ "subnet-0a" ] } ],
              "Workspaces": [ { "WorkspaceId": "ws-{{user}}", "DirectoryId": "{{Dir}}", "UserName": "{{user}}", "State": "AVAILABLE" } ],
              "Secrets": [ { "Name": "wsm/eim", "SecretString": {{JsonSerializer.Serialize(secret)}} } ] } } } } }
            """);
        StandInState.TransitionDelay = TimeSpan.Zero;

        var logging = new LoggingService(factory);
        var core = new AmazonCoreService(factory, new ConfigurationBuilder().Build(), logging);
        var clients = new AmazonClientFactory(new AccountConfigurationService(factory, core), logging, core, new RateExceededLogService(factory));
        var lifecycle = new AmazonWorkspaceLifecycleService(new HttpContextAccessor(), factory, core, clients, null, null, logging, null,
            new ReportService(factory, logging), null, null, null, null, null);

        // The answer is awaited before the checks, so every log row and the row deletion are
        // already saved when the new context reads them.
        var result = await lifecycle.TerminateWorkspace(row, "tester");
        await using var check = factory.CreateDbContext();
        // Only messages whose Method is RemoveFromEIMGroup are returned. RowLeft is false when the
        // termination deleted the desktop's row.
        return (result, user, await check.WsmLogs.Where(x => x.Method == "RemoveFromEIMGroup").Select(x => x.Message).ToListAsync(),
            await check.DirectoryWorkspaces.AnyAsync(x => x.DirectoryWorkspaceId == row));
    }

    /// <summary>What the EIM stand-in recorded: each line's event, token and request.</summary>
    private static List<JsonElement> Recorded() =>
        File.ReadAllLines(Env("WSM_EIM_RECORD")).Select(line => JsonDocument.Parse(line).RootElement).ToList();

    /// <summary>
    /// Token events carry no request object, so they are skipped here. The removal test checks them
    /// through Recorded() directly.
    /// </summary>
    private static List<JsonElement> CallsFor(string user) =>
        Recorded().Where(e => e.TryGetProperty("request", out var r) && r.ValueKind == JsonValueKind.Object
                              && r.TryGetProperty("userLogin", out var u) && u.GetString() == user).ToList();

    [Fact]
    public async Task Termination_RemovesTheUserFromTheEimGroupWithTheTokenItGot()
    {
        var (result, user, logged, rowLeft) = await Terminate("removal", Env("WSM_EIM_CLIENT_SECRET"), Env("WSM_EIM_TOKEN_URL"), Env("WSM_EIM_ACCESS_URL"));

        // The job still answers "OK" and deletes the row, even though the group removal in Active
        // Directory fails, as the class summary describes.
        Assert.Equal(("OK", false), (result, rowLeft));
        var call = Assert.Single(CallsFor(user));
        Assert.Equal("access", call.GetProperty("event").GetString());
        var entitlement = call.GetProperty("request").GetProperty("requestEntity").GetProperty("entitlements").EnumerateArray().Single();
        Assert.Equal(("WS-Admins", "remove"), (entitlement.GetProperty("entitlementName").GetString(), entitlement.GetProperty("operation").GetString()));
        Assert.Contains(Recorded(), e => e.GetProperty("event").GetString() == "token" && e.GetProperty("client_id").GetString() == Env("WSM_EIM_CLIENT_ID")
                                         && e.GetProperty("token").GetString() == call.GetProperty("token").GetString());
        Assert.Contains("EIM Remove Success", logged);
    }

    [Fact]
    public async Task WrongClientSecret_TokenIsRefusedAndTheRemovalSentWithoutOneIsRefused()
    {
        var (result, user, logged, rowLeft) = await Terminate("badsecret", "not-the-secret", Env("WSM_EIM_TOKEN_URL"), Env("WSM_EIM_ACCESS_URL"));

        Assert.Equal(("OK", false), (result, rowLeft));
        var call = Assert.Single(CallsFor(user));
        Assert.Equal(("access_refused", 401, ""), (call.GetProperty("event").GetString(), call.GetProperty("status").GetInt32(), call.GetProperty("token").GetString()));
        // Superset allows other messages to be logged too, but both of these must be present.
        Assert.Superset(new HashSet<string> { "EIM error: Unauthorized", "EIM Remove Error" }, logged.ToHashSet());
    }

    [Fact]
    public async Task UnreachableEimHost_IsLoggedAndTheTerminationStillCompletes()
    {
        // Both URLs point at a loopback port where the test expects the connection to be refused.
        // The EIM failure must be logged without stopping the termination.
        var (result, _, logged, rowLeft) = await Terminate("unreachable", Env("WSM_EIM_CLIENT_SECRET"), "http://127.0.0.1:9/oauth2/v1/tokens/bearer", "http://127.0.0.1:9/ils/v1/access");

        Assert.Equal(("OK", false), (result, rowLeft));
        Assert.Contains(logged, m => m.Contains("Connection refused"));
        Assert.DoesNotContain("EIM Remove Success", logged);
    }
}
