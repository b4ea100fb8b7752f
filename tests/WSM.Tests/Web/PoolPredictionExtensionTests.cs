/*
 * Tests the WorkSpaces pool page's stored session peaks and its seven-day prediction, plus the
 * temporary WorkSpace expiry mail with its extension link. They run against a freshly dropped
 * Postgres database, the AWS state in StandInState, and an SMTP server whose port and credentials
 * come from environment variables. EnsureConfigured seeds configuration, custom settings and the
 * master account once. AddPool and AddTemporaryWorkspace add rows named with _run, so tests
 * sharing the database don't collide. The mail tests run the scheduler's
 * ProcessTemporaryWorkspaces, read the mail through SmtpTests.Mail, and follow its link through
 * the test client.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AwsStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Services;
using WSM.Controllers;
using WSM.Tests.Database;
using WSM.Tests.Hosts;
using WSM.ViewModels.Configuration;

namespace WSM.Tests.Web;

public class PoolPredictionExtensionFactory : WsmFactory
{
    /// <summary>
    /// Each fixture gets its own database and drops it before the host is built, so no rows from
    /// earlier runs remain.
    /// </summary>
    protected override string Database => "wsm_test_pool_prediction";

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
/// The pool page's session peaks and prediction, and the temporary WorkSpace's extension link:
/// mailed by the temporary WorkSpaces job through the SMTP stand-in, followed through the
/// program, and the profile form that sets its days.
/// </summary>
[Collection("AWS stand-in")]
public class PoolPredictionExtensionTests : IClassFixture<PoolPredictionExtensionFactory>
{
    private const string Account = "151515151515";
    private const string Region = "eu-west-1";
    private readonly PoolPredictionExtensionFactory _factory;
    /// <summary>
    /// xUnit creates a new instance of the test class for each test, so _run, eight hex characters
    /// of a new GUID, gives each test distinct pool, profile, WorkSpace and mail address names.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..8];

    public PoolPredictionExtensionTests(PoolPredictionExtensionFactory factory) => _factory = factory;

    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>
    /// A missing variable fails at once with a message naming it, instead of a null reaching
    /// int.Parse or the SMTP settings.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run the tests through stubs/test.sh.");

    /// <summary>The configuration (SMTP at the stand-in, the portal's URL), custom settings and the master account.</summary>
    private async Task EnsureConfigured()
    {
        await using var db = await Db();
        if (!await db.PortalConfiguration.AnyAsync())
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP",
                Region = Region, AccountId = Account, WorkSpaces = true, SMTPServer = "127.0.0.1", SMTPPort = int.Parse(Setting("WSM_SMTP_PORT")),
                SMTPUser = Setting("WSM_SMTP_USER"), SMTPPwdDecrypted = Setting("WSM_SMTP_PASSWORD"), SMTPTLS = false,
                FromEmail = "portal@wsm.example", PortalURL = "https://portal.wsm.example/"
            });
        if (!await db.CustomSettings.AnyAsync())
            db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 90, TenantId = "" });
        // This guard, unlike the others, checks for this test's account id rather than any row, so
        // an account with another id doesn't stop it being added.
        if (!await db.AWSAccounts.AnyAsync(x => x.AccountId == Account))
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, Account = "Main", AliasName = "poolprediction", MasterAccount = true, DefaultRegion = Region });
        await db.SaveChangesAsync();
    }

    /// <summary>A pool, in the database and in the AWS stand-in (with no live sessions).</summary>
    private async Task<WorkSpacePool> AddPool()
    {
        var poolId = "wspool-" + _run;
        // Reset replaces all AWS state with this one running pool, so AWS reports no live sessions
        // for it; its id and name match the database row added below.
        StandInState.Reset($$"""
            { "DefaultAccount": "{{Account}}", "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
              "WorkspacesPools": [ { "PoolId": "{{poolId}}", "PoolName": "Pool{{_run}}", "State": "RUNNING", "BundleId": "wsb-x", "DirectoryId": "wsd-x" } ]
            } } } } }
            """);
        await using var db = await Db();
        // The returned entity's Id is what session rows store as PoolId, while AwsPoolId holds the
        // AWS pool id string.
        var pool = db.WorkspacePools.Add(new WorkSpacePool { Account = Account, Region = Region, PoolId = poolId, PoolName = "Pool" + _run, State = "RUNNING",
            CreatedAt = DateTime.Now.AddDays(-60), LastUpdated = DateTime.Now }).Entity;
        await db.SaveChangesAsync();
        return pool;
    }

    private Task<string> PoolPage(WorkSpacePool pool) => ViewRendering.RenderAsync<WorkspacesPoolsController>(_factory.Services, "ViewWorkspacesPool",
        c => c.ViewWorkspacesPool(pool.PoolId, Account, Region));

    /// <summary>The count in the page's row for day, or null when no row has that date.</summary>
    private static int? Row(string page, DateTime day)
    {
        // Matches a row exactly as the view writes it, a yyyy-MM-dd date cell followed by an
        // integer cell, and returns that integer parsed with invariant culture.
        var match = Regex.Match(page, $"<tr><td>{day:yyyy-MM-dd}</td><td>(\\d+)</td></tr>");
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    [Fact]
    public async Task PoolPageShowsThePredictionFromPoolSessionsAndTheStoredPeaks()
    {
        await EnsureConfigured();
        var pool = await AddPool();
        await using (var db = await Db())
        {
            // Six weeks of sessions up to today: four at once on weekdays, one at weekends.
            for (var day = DateTime.Today.AddDays(-41); day <= DateTime.Today; day = day.AddDays(1))
            {
                // The loop covers 42 days, from 41 days ago through today, which is six full
                // weeks. Each weekday gets four sessions starting 15 minutes apart from 09:00, all
                // ending at 17:00, so they overlap to a peak of 4. Weekends get one session, a
                // peak of 1.
                var concurrent = day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? 1 : 4;
                for (var i = 0; i < concurrent; i++)
                    db.WorkspacesPoolSessions.Add(new WorkspacePoolSessionInfo { Account = Account, Region = Region, PoolId = pool.Id, AwsPoolId = pool.PoolId,
                        SessionId = $"s-{day:MMdd}-{i}", UserId = $"u{i}", InstanceId = $"i-{i}", CreationDate = day.AddHours(9), StartTime = day.AddHours(9 + i * 0.25),
                        ExpirationTime = day.AddHours(21), SessionEndedTime = day.AddHours(17), DurationHours = 8, ConnectionState = "NOT_CONNECTED" });
            }

            // The peaks sit at three distances: 3 days back in the table's recent range, 200 days
            // back within the last year only, and 400 days back outside the year.
            db.WorkspacesPoolSessionPeakCount.AddRange(
                new WorkspacePoolSessionPeak { PoolId = pool.PoolId, Date = DateTime.Today.AddDays(-3), Count = 11 },
                new WorkspacePoolSessionPeak { PoolId = pool.PoolId, Date = DateTime.Today.AddDays(-200), Count = 27 },
                new WorkspacePoolSessionPeak { PoolId = pool.PoolId, Date = DateTime.Today.AddDays(-400), Count = 99 });
            await db.SaveChangesAsync();
        }

        var page = await PoolPage(pool);

        // Each of the next seven days must predict its weekday's peak. InRange accepts the
        // expected count or one less, and a missing row becomes -1, which is below both 0 and 3
        // and so always fails.
        for (var day = DateTime.Today.AddDays(1); day <= DateTime.Today.AddDays(7); day = day.AddDays(1))
        {
            var expected = day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? 1 : 4;
            Assert.InRange(Row(page, day) ?? -1, expected - 1, expected);
        }

        // The 3-day-old row shows the stored count 11, not a count derived from that day's
        // sessions (1 or 4).
        Assert.Equal(11, Row(page, DateTime.Today.AddDays(-3)));
        // The 200-day-old peak has no table row, but it appears as the year's highest, 27 with its
        // date. The 400-day-old 99 is outside the year and appears nowhere.
        Assert.Null(Row(page, DateTime.Today.AddDays(-200)));
        Assert.Contains($"<span class=\"fw-bold\">27</span> ({DateTime.Today.AddDays(-200):yyyy-MM-dd})", page);
        Assert.DoesNotContain(">99<", page);
    }

    [Fact]
    public async Task PoolPageWithoutSessionsOrPeaksPredictsNothing()
    {
        await EnsureConfigured();
        var pool = await AddPool();

        var page = await PoolPage(pool);

        // With no sessions and no peaks the prediction heading still renders, but there is no row
        // for tomorrow and no highest-peak line.
        Assert.Contains("Predicted Session Peaks", page);
        Assert.Null(Row(page, DateTime.Today.AddDays(1)));
        Assert.DoesNotContain("Highest peak in the last year", page);
    }

    /// <summary>A profile with the given extension days and one of its temporary WorkSpaces, due to be mailed today.</summary>
    private async Task<(string To, DirectoryWorkspace Workspace)> AddTemporaryWorkspace(int? extensionDays)
    {
        // The profile is saved first because the WorkSpace stores its Id as ApProfileId.
        var to = $"u{_run}@mail.example";
        await using var db = await Db();
        var profile = db.AutoProvision.Add(new AutoProvision { GroupName = "Temp-" + _run, AccountId = Account, Region = Region, DirectoryId = "d-" + _run, BundleId = "wsb-" + _run,
            Mode = "AUTO_STOP", EnableProfile = true, TemporaryDays = 30, EmailNotificationDays = 5, ExtensionDays = extensionDays }).Entity;
        await db.SaveChangesAsync();
        // The expiry is five days from today at 10:00, matching EmailNotificationDays of 5, which
        // is what makes the mail due today.
        var workspace = db.DirectoryWorkspaces.Add(new DirectoryWorkspace { WorkSpId = "ws-" + _run, Account = Account, Region = Region, DirectoryId = "d-" + _run,
            Username = "CORP\\temp" + _run, Email = to, ApProfileId = profile.Id, TemporaryExpiration = DateTime.Today.AddDays(5).AddHours(10), Updatetime = DateTime.Now }).Entity;
        await db.SaveChangesAsync();
        return (to, workspace);
    }

    [Fact]
    public async Task TemporaryWorkSpaceMailCarriesALinkThatExtendsTheWorkSpace()
    {
        await EnsureConfigured();
        var (to, workspace) = await AddTemporaryWorkspace(14);

        // The scheduler is resolved from its own scope and disposed with it after
        // ProcessTemporaryWorkspaces completes.
        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISchedulerService>().ProcessTemporaryWorkspaces();

        // Assert.Single checks that exactly one mail went to this test's address and returns it.
        var mail = Assert.Single(SmtpTests.Mail(to));
        Assert.Contains("Subject: Amazon Temporary WorkSpace - Termination Scheduled", mail);
        // The href must start with the configured PortalURL, then Workspaces/ExtendProvision and a
        // token query. A failed match gives an empty group value, which NotEmpty rejects.
        var link = Regex.Match(mail, "href=\"(https://portal\\.wsm\\.example/Workspaces/ExtendProvision\\?token=[^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(link);

        // Only the path and query are sent, because the test client addresses the in-memory
        // server, not the portal host named in the mail.
        var response = await _factory.CreateClient().GetAsync(new Uri(link).PathAndQuery);

        Assert.Contains("WorkSpace Extended", await response.Content.ReadAsStringAsync());
        await using var db = await Db();
        var extended = await db.DirectoryWorkspaces.SingleAsync(x => x.WorkSpId == workspace.WorkSpId);
        // The expected value is today plus 5 plus 14 days at midnight, so the stored 10:00 time of
        // day doesn't carry into the extended expiry.
        Assert.Equal(DateTime.Today.AddDays(5 + 14), extended.TemporaryExpiration);
    }

    [Fact]
    public async Task TemporaryWorkSpaceMailWithoutExtensionDaysHasNoLink()
    {
        await EnsureConfigured();
        var (to, _) = await AddTemporaryWorkspace(null);

        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISchedulerService>().ProcessTemporaryWorkspaces();

        var mail = Assert.Single(SmtpTests.Mail(to));
        // With ExtensionDays null the mail keeps its ask-for-an-extension wording, and the link
        // placeholder must be removed, not left in the text.
        Assert.Contains("ask for an extension", mail);
        Assert.DoesNotContain("ExtendProvision", mail);
        Assert.DoesNotContain("{{extensionLink}}", mail);
    }

    [Fact]
    public async Task ProfileFormEditsTheExtensionDays()
    {
        await EnsureConfigured();
        var (_, workspace) = await AddTemporaryWorkspace(null);
        AutoProvision profile;
        // The profile is read with AsNoTracking from a context disposed right away, so SaveProfile
        // receives a detached copy, as it would from a posted form.
        await using (var db = await Db())
            profile = await db.AutoProvision.AsNoTracking().SingleAsync(x => x.Id == workspace.ApProfileId);
        profile.ExtensionDays = 21;

        var saved = await ViewRendering.RenderAsync<ConfigurationController>(_factory.Services, "SaveProfile",
            c => c.SaveProfile(new EditProfileViewModel { Profile = profile }));

        // SaveProfile's result renders as JSON and is checked for its success flag. Re-rendering
        // EditProfile proves 21 was stored by matching the number input bound to
        // Profile.ExtensionDays.
        Assert.Contains("\"success\":true", saved);
        var form = await ViewRendering.RenderAsync<ConfigurationController>(_factory.Services, "EditProfile", c => c.EditProfile(profile.Id));
        Assert.Matches("<input class=\"form-control\" type=\"number\"[^>]*name=\"Profile.ExtensionDays\" value=\"21\"", form);

        // A new profile from the same form keeps its temporary, notification and extension days.
        var added = new AutoProvision { GroupName = "wsm-new-" + _run, AccountId = profile.AccountId, BundleId = profile.BundleId, Region = profile.Region,
            Mode = profile.Mode, DirectoryId = profile.DirectoryId, TemporaryDays = 5, EmailNotificationDays = 2, ExtensionDays = 9 };
        Assert.Contains("\"success\":true", await ViewRendering.RenderAsync<ConfigurationController>(_factory.Services, "SaveProfile",
            c => c.SaveProfile(new EditProfileViewModel { Profile = added })));
        // A separate context reads the new row by its unique group name, and the tuple compares
        // all three day settings in one assertion.
        await using var read = await Db();
        var stored = await read.AutoProvision.AsNoTracking().SingleAsync(x => x.GroupName == added.GroupName);
        Assert.Equal((5, 2, 9), (stored.TemporaryDays, stored.EmailNotificationDays, stored.ExtensionDays));
    }
}
