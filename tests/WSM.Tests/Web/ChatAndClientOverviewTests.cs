using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using AwsStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.Dto;
using WSM.Controllers;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

public class ChatAndClientOverviewFactory : WsmFactory
{
    public const string AgentId = "AGENT20A";
    public const string AliasId = "ALIAS20A";

    protected override string Database => "wsm_test_client_overview";

    /// <summary>
    /// The database is deleted before the base configuration runs, so the host starts from an empty
    /// database rather than rows left by an earlier run.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            db.Database.EnsureDeleted();
        }

        base.ConfigureWebHost(builder);
        // These settings come after the base configuration, so they replace any earlier value for
        // the same keys; ResetAws registers an agent under the same two constants.
        builder.UseSetting("Bedrock:AgentId", AgentId);
        builder.UseSetting("Bedrock:AgentAliasId", AliasId);
    }
}

/// <summary>
/// The client overview report from the access log group's events (Logs Insights on the AWS
/// stand-in), and the anomaly chat's Bedrock engine and the chat bot answering through the
/// stand-in's model and agent in the master account.
/// </summary>
[Collection("AWS stand-in")]
public class ChatAndClientOverviewTests : IClassFixture<ChatAndClientOverviewFactory>
{
    private const string Account = "202020202020";
    private const string Region = "eu-west-1";
    private const string Model = "openai.gpt-oss-120b-1:0";
    private const string LogGroup = "/aws/events/workspaces-access-20a";
    private readonly ChatAndClientOverviewFactory _factory;

    public ChatAndClientOverviewTests(ChatAndClientOverviewFactory factory) => _factory = factory;

    /// <summary>
    /// Each call opens a new context from the registered factory, and the caller disposes it.
    /// </summary>
    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>The configuration and the master account, whose Account is a name, not its id.</summary>
    private async Task EnsureConfigured()
    {
        await using var db = await Db();
        // Each table is filled only while it is empty, so the first test to run seeds the data and
        // later tests reuse it.
        if (!await db.PortalConfiguration.AnyAsync())
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP",
                Region = Region, AccountId = Account, WorkSpaces = true, DisableScheduler = true
            });
        if (!await db.AWSAccounts.AnyAsync())
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, Account = "Main", MasterAccount = true, DefaultRegion = Region, LogGroup = LogGroup });
        if (!await db.DirectoryWorkspaces.AnyAsync())
            db.DirectoryWorkspaces.AddRange(new[] { "ws-20a00001", "ws-20a00002", "ws-20a00003" }.Select(id => new DirectoryWorkspace
            {
                WorkSpId = id, ComputerName = "WSAMZN-" + id[3..].ToUpperInvariant(), Username = "user" + id[^1], Account = Account, Region = Region,
                DirectoryId = "d-20a0000001", State = "AVAILABLE", Updatetime = DateTime.Now
            }));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The timestamp is written in invariant culture with a literal Z. The detail object is
    /// serialized twice, so the event's Message field holds the event JSON as a string value rather
    /// than as a nested object.
    /// </summary>
    private static string Login(string workspaceId, string version, DateTime when) =>
        "{ \"LogGroupName\": \"" + LogGroup + "\", \"Timestamp\": \"" + when.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + "\", \"Message\": " +
        System.Text.Json.JsonSerializer.Serialize(System.Text.Json.JsonSerializer.Serialize(new
        {
            account = Account,
            detail = new { workspaceId, actionType = "successfulLogin", clientPlatform = "Windows", workspacesClientProductName = "WorkSpaces Windows Client", clientVersion = version }
        })) + " }";

    /// <summary>
    /// A $$ raw string keeps single braces as literal JSON while {{...}} interpolates; the default
    /// empty logEvents leaves the LogEvents array empty. The model gets a "how many" answer that is
    /// SQL JSON and a "slow" answer in plain text; the agent gets a "reboot" answer.
    /// </summary>
    private static void ResetAws(string logEvents = "") => StandInState.Reset($$"""
        { "DefaultAccount": "{{Account}}", "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
          "LogGroups": [ "{{LogGroup}}" ], "LogEvents": [ {{logEvents}} ],
          "BedrockModels": [ { "ModelId": "{{Model}}", "Answers": [
            { "Keywords": [ "how many" ], "Text": "{\"QuestionType\": \"Sql\", \"SQLString\": \"SELECT COUNT(*) FROM DirectoryWorkspaces\"}" },
            { "Keywords": [ "slow" ], "Text": "The processor was saturated for most of the hour." } ] } ],
          "BedrockAgents": [ { "AgentId": "{{ChatAndClientOverviewFactory.AgentId}}", "AliasIds": [ "{{ChatAndClientOverviewFactory.AliasId}}" ],
            "Answers": [ { "Keywords": [ "reboot" ], "Text": "Reboot it from the WorkSpaces page." } ] } ]
        } } } } }
        """);

    [Fact]
    public async Task ClientOverviewCountsEachWorkspacesLatestClientInTheLast30Days()
    {
        await EnsureConfigured();
        var now = DateTime.UtcNow;
        // ws-20a00002 logs in twice, so only its later 5.22.1 login should count. Together with
        // ws-20a00001 that gives 5.22.1 a count of 2, and 5.20.0 never appears. The event from 40
        // days ago falls outside the window.
        ResetAws(string.Join(", ",
            Login("ws-20a00001", "5.22.1", now.AddDays(-3)),
            Login("ws-20a00002", "5.20.0", now.AddDays(-5)),
            Login("ws-20a00002", "5.22.1", now.AddDays(-1)),
            // Outside the report's 30 days.
            Login("ws-20a00003", "5.10.0", now.AddDays(-40))));

        var page = await ViewRendering.RenderAsync<ReportController>(_factory.Services, "ClientOverviewData", c => c.ClientOverviewData());

        Assert.Contains("<td>5.22.1</td>", page);
        Assert.Contains(">2</a>", page);
        Assert.DoesNotContain("5.20.0", page);
        Assert.DoesNotContain("5.10.0", page);

        // A WorkSpace's own log events cover the last week.
        var cloudWatch = _factory.Services.GetRequiredService<global::Services.AmazonWsm.IAmazonServiceFactory>().AmazonCloudWatchService;
        // Both events for ws-20a00002 (5 and 1 days old) fall within the week. They are sorted
        // before comparing, so the result does not depend on the order the service returns them.
        Assert.Equal(new[] { "5.20.0", "5.22.1" }, (await cloudWatch.GetWorkspaceLogEvents("ws-20a00002", Account, Region, LogGroup)).Select(x => x.detail.clientVersion).Order());
        Assert.Empty(await cloudWatch.GetWorkspaceLogEvents("ws-20a00003", Account, Region, LogGroup));
    }

    [Fact]
    public async Task AnomalyChatWithTheBedrockEngineAnswersFromTheMasterAccountsModel()
    {
        await EnsureConfigured();
        ResetAws();

        var response = await _factory.CreateClient().PostAsJsonAsync("/api/anomaly-chat",
            new AnomalyChatRequest { Question = "Why is WSAMZN-20A00001 slow?", ComputerName = "WSAMZN-20A00001", Engine = "bedrock" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var answer = await response.Content.ReadFromJsonAsync<AnomalyChatResponse>();
        Assert.Equal("The processor was saturated for most of the hour.", answer.Answer);
    }

    [Fact]
    public async Task ChatBotAsksTheConfiguredAgentAndModelInTheMasterAccountAndPortalRegion()
    {
        await EnsureConfigured();
        ResetAws();
        using var scope = _factory.Services.CreateScope();
        // The controller is built directly from the scope's services and given a user named
        // chat.user, because the stored dialogue is looked up by that username.
        var controller = ActivatorUtilities.CreateInstance<ChatBotController>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext
        {
            HttpContext = new DefaultHttpContext
            {
                RequestServices = scope.ServiceProvider,
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "chat.user") }, "Test"))
            }
        };

        Assert.Equal("Reboot it from the WorkSpaces page.", await controller.Respond(new ChatRequest { Prompt = "How do I reboot?" }));
        // "How many" matches the model answer whose text is JSON, and RespondSql returns only its
        // SQLString.
        Assert.Equal("SELECT COUNT(*) FROM DirectoryWorkspaces", await controller.RespondSql(new ChatRequest { Prompt = "How many WorkSpaces are there?" }));
        await using var db = await Db();
        // SingleAsync also fails if more than one dialogue was stored for chat.user, so this pins
        // exactly one row carrying the model id.
        Assert.Equal(Model, (await db.ChatBotDialogues.SingleAsync(d => d.Username == "chat.user")).AiModel);
    }
}
