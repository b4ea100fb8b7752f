using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.Requests;
using Models.Setup;
using Services;
using Services.AmazonWsm;
using WSM.Controllers;
using WSM.Tests.Database;
using WSM.Tests.Web;

namespace WSM.Tests.Hosts;

/// <summary>
/// The portal's e-mail jobs, through the services as Program.cs joins them, against the SMTP
/// stand-in (stubs/smtp) that stubs/test.sh starts: each sent message is read back from the
/// stand-in's folder. The stored SMTP password is written through the configuration's setter.
/// </summary>
public sealed class SmtpTests(SmtpTests.Host host) : IClassFixture<SmtpTests.Host>, IDisposable
{
    /// <summary>
    /// Class fixture, built once for all tests here; its constructor drops the database named by
    /// Database so rows from an earlier run cannot match.
    /// </summary>
    public sealed class Host : WsmFactory
    {
        protected override string Database => "wsm_test_smtp_jobs";

        public Host()
        {
            using var db = WsmContextPostgresTests.CreateContext(Database);
            db.Database.EnsureDeleted();
        }
    }

    /// <summary>
    /// Read when the type is first used: a missing or non-numeric variable throws there and fails
    /// every test in the class.
    /// </summary>
    private static readonly int Port = int.Parse(Setting("WSM_SMTP_PORT"));

    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run the tests through stubs/test.sh.");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call yields a new address and
    /// Mail(to) cannot pick up another test's message.
    /// </summary>
    private static string NewAddress() => $"u{Guid.NewGuid():N}@mail.example";

    /// <summary>
    /// xUnit makes a new instance per test, so each test resolves scoped services from its own
    /// scope.
    /// </summary>
    private readonly IServiceScope _scope = host.Services.CreateScope();

    public void Dispose() => _scope.Dispose();

    private T Service<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The portal configuration row, pointed at the stand-in (with password, if given).</summary>
    private async Task<WsmContext> Configure(Action<PortalConfiguration> change = null, string password = null)
    {
        // The caller owns the returned context and must dispose it; tests that only need the row
        // saved dispose it at once.
        var db = await Service<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
        // Reuses the first row if one exists, so later tests overwrite the settings instead of
        // adding a second row; a new row gets the fields the entity requires.
        var config = await db.PortalConfiguration.FirstOrDefaultAsync() ?? db.PortalConfiguration.Add(new PortalConfiguration
            { Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP", Region = "eu-west-2" }).Entity;
        config.SMTPServer = "127.0.0.1";
        config.SMTPPort = Port;
        config.SMTPUser = Setting("WSM_SMTP_USER");
        config.SMTPPwdDecrypted = password ?? Setting("WSM_SMTP_PASSWORD");
        config.SMTPTLS = false;
        config.FromEmail = "portal@wsm.example";
        // Runs after the defaults, so a test can override any of them, as the SMTP test does with
        // FromEmail.
        change?.Invoke(config);
        await db.SaveChangesAsync();
        return db;
    }

    /// <summary>The messages the stand-in holds for recipient, headers and bodies decoded.</summary>
    internal static List<string> Mail(string recipient) => System.IO.Directory.GetFiles(Setting("WSM_SMTP_DIR"), "*.eml")
        .Select(File.ReadAllText).Where(m => m.Split("\r\n")[1].Contains($"<{recipient}>")).Select(Decode).ToList();

    private static string Decode(string message)
    {
        // Adjacent encoded-words folded onto a new line ("?=\r\n =?") are first joined, then each
        // =?utf-8?B?...?= is Base64-decoded as UTF-8, matched case-insensitively.
        message = Regex.Replace(message.Replace("?=\r\n =?", "?==?"), @"=\?utf-8\?B\?([^?]*)\?=",
            m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)), RegexOptions.IgnoreCase);
        // Soft line breaks "=\r\n" are removed before hex escapes are decoded, so an escape split
        // across lines is still found; "=3D" becomes byte 0x3D, i.e. '='.
        return Regex.Replace(message.Replace("=\r\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
    }

    /// <summary>
    /// Port 0 makes the OS pick a free loopback port; once the listener stops, nothing listens
    /// there, so a connection attempt fails.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The setup page's SMTP fields; with no password, no user either (sent without AUTH).</summary>
    private static SetupConfiguration SetupSmtp(string to, int port, string password = null) => new()
    {
        SMTPServer = "127.0.0.1", SMTPPort = port, SMTPUser = password == null ? null : Setting("WSM_SMTP_USER"),
        SMTPPwdDecrypted = password, FromEmail = "setup@wsm.example", SmtpTestRecipient = to
    };

    [Fact]
    public async Task WorkSpaceCreatedNoticeGoesOutFromItsTemplate()
    {
        var to = NewAddress();
        await using (var db = await Configure())
        {
            // The template may already exist in the shared database, so it is reused and only its
            // subject and body set.
            var template = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "WorkSpaceCreated") ?? db.EmailTemplates.Add(new EmailTemplate { TemplateName = "WorkSpaceCreated" }).Entity;
            (template.Subject, template.Email) = ("Your WorkSpace", "<p>Code {{registrationCode}} for {{username}}</p>");
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace { WorkSpId = "ws-created1", Email = to, Username = "ann", RegCode = "WSpdx+ABC123" });
            await db.SaveChangesAsync();
        }

        // The workspace row added above carries the same id, user and code that are passed here.
        Assert.True(await Service<IAmazonWorkspaceCommunicationService>().SendWorkSpaceCreated(to, "ann", "WSpdx+ABC123", "ws-created1"));

        var mail = Assert.Single(Mail(to));
        Assert.Contains("Subject: Your WorkSpace\r\n", mail);
        Assert.Contains("Code WSpdx+ABC123 for ann", mail);
    }

    [Fact]
    public async Task ReminderJobMailsWorkSpacesUnusedForTheReminderDays()
    {
        var to = NewAddress();
        await using (var db = await Configure())
        {
            var template = db.EmailTemplates.Add(new EmailTemplate { TemplateName = "UnusedReminder", Subject = "Unused", Email = "<p>unused</p>" }).Entity;
            // The reminder's own subject and body are what go out, not the template's, as the
            // assertions below check.
            db.EmailReminders.Add(new EmailReminder { EmailTemplate = template, FrequencyDays = 45, Subject = "Still there?", Email = "<p>{{workspaceId}} unused 45 days</p>" });
            db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 30, EnableEmailReminders = true });
            // UnusedDays equals the reminder's FrequencyDays (45), which is the case the job
            // mails.
            db.DirectoryWorkspaces.Add(new DirectoryWorkspace { WorkSpId = "ws-unused45", Email = to, Username = "bob", UnusedDays = 45 });
            await db.SaveChangesAsync();
        }

        await Service<ISchedulerService>().SendEmailReminders();

        var mail = Assert.Single(Mail(to));
        Assert.Contains("Subject: Still there?\r\n", mail);
        Assert.Contains("ws-unused45 unused 45 days", mail);
    }

    [Fact]
    public async Task ActivityReportJobMailsYesterdaysSheet()
    {
        var to = NewAddress();
        await using (var db = await Configure(c => { c.ActivityReporting = true; c.ReportEmail = to; }))
        {
            // Today is midnight, so three hours before is 21:00 on the previous day, inside
            // yesterday's sheet.
            db.Activities.Add(new WorkspaceActivity { Username = "ann", Activity = "Logon", ActivityTime = DateTime.Today.AddHours(-3) });
            await db.SaveChangesAsync();
        }

        await Service<ISchedulerService>().SendActivityLog();

        var mail = Assert.Single(Mail(to));
        Assert.Contains("Subject: AWS WorkSpace Report\r\n", mail);
        // The report arrives as an attachment; its MIME part names the file.
        Assert.Contains("name=Activity.xlsx", mail);
    }

    [Fact]
    public async Task IdentityEmailSenderSendsFromThePortalAddress()
    {
        var to = NewAddress();
        // Only the configuration row is needed, so the context is saved and disposed at once.
        await (await Configure()).DisposeAsync();

        await Service<IEmailSender>().SendEmailAsync(to, "Reset Password", "<p>Reset it here</p>");

        var mail = Assert.Single(Mail(to));
        Assert.Contains("From: portal@wsm.example\r\n", mail);
        Assert.Contains("Reset it here", mail);
    }

    [Fact]
    public async Task WorkSpacePasswordNoticeIsSent()
    {
        var to = NewAddress();
        await (await Configure()).DisposeAsync();

        Service<IAmazonCoreService>().SendEmail(to, "ann", "d-123", "Pa55-word", "WSpdx+ABC123");

        var mail = Assert.Single(Mail(to));
        Assert.Contains("Subject: AWS WorkSpace Information\r\n", mail);
        Assert.Contains("Pa55-word", mail);
    }

    [Fact]
    public async Task EmailTemplateTestIsSentWithSampleValues()
    {
        var to = NewAddress();
        int id;
        await using (var db = await Configure())
        {
            var template = db.EmailTemplates.Add(new EmailTemplate { TemplateName = "PasswordExpiry", Subject = "Password expiry", Email = "<p>Hello {{givenName}} {{surname}}</p>" }).Entity;
            await db.SaveChangesAsync();
            id = template.Id;
        }

        // The body's {{givenName}} and {{surname}} are filled with sample values, giving "Test
        // User".
        await Service<IResourcesService>().TestEmailTemplate(id, to);

        Assert.Contains("Hello Test User", Assert.Single(Mail(to)));
    }

    [Fact]
    public async Task SettingsSmtpTestMailsTheSenderAddress()
    {
        var from = NewAddress();
        await (await Configure(c => c.FromEmail = from)).DisposeAsync();

        // ActivatorUtilities builds the controller from the test scope's services, without the MVC
        // pipeline.
        var result = await ActivatorUtilities.CreateInstance<ConfigurationController>(_scope.ServiceProvider).TestSmtp();

        Assert.Contains("SMTP test succeeded", Assert.IsType<ContentResult>(result).Content);
        Assert.Contains("Subject: WSM SMTP Test\r\n", Assert.Single(Mail(from)));
    }

    [Fact]
    public async Task SetupSmtpCheckWithoutCredentialsSendsTheTestMessage()
    {
        var to = NewAddress();

        // With no password SetupSmtp also sets no user, so the message is sent without AUTH and
        // should pass.
        var result = await Service<PortalSetupService>().ValidateSmtpAsync(SetupSmtp(to, Port));

        Assert.True(result.Success, string.Join("; ", result.Errors.SelectMany(x => x.Value)));
        Assert.Contains("email setup test\r\n", Assert.Single(Mail(to)));
    }

    [Fact]
    public async Task SetupSmtpCheckReportsAnUnreachableServer()
    {
        // Nothing listens on the port, so the failure is reported under the SMTPServer key.
        var result = await Service<PortalSetupService>().ValidateSmtpAsync(SetupSmtp(NewAddress(), ClosedPort()));

        Assert.Contains(nameof(SetupConfiguration.SMTPServer), result.Errors.Keys);
    }

    [Fact]
    public async Task SetupSmtpCheckReportsAWrongPassword()
    {
        var to = NewAddress();

        var result = await Service<PortalSetupService>().ValidateSmtpAsync(SetupSmtp(to, Port, "not-the-password"));

        Assert.Contains(nameof(SetupConfiguration.SMTPServer), result.Errors.Keys);
        Assert.Empty(Mail(to));
    }

    [Fact]
    public async Task TemplatedSendStillMailsTheAdditionalAddressAfterAMalformedOne()
    {
        var (to, second) = (NewAddress(), NewAddress());
        await using (var db = await Configure())
        {
            db.EmailTemplates.Add(new EmailTemplate { TemplateName = "AdditionalCopy", Subject = "Copy", Email = "<p>copy</p>" });
            await db.SaveChangesAsync();
        }

        Assert.True(await Service<ICommunicationService>().SendTemplatedCommunication(new TemplatedCommunicationRequest
            { TemplateName = "AdditionalCopy", ToAddress = to, AdditionalEmails = new() { "not an address", second } }));

        Assert.Single(Mail(second));
    }

    [Fact]
    public async Task TemplatedSendWithAWrongPasswordReturnsFalseAndLogsTheError()
    {
        var to = NewAddress();
        // The stored password is wrong, so every send in this test is refused at login.
        await using (var db = await Configure(password: "not-the-password"))
        {
            db.EmailTemplates.Add(new EmailTemplate { TemplateName = "PasswordReset", Subject = "Reset", Email = "<p>reset</p>" });
            await db.SaveChangesAsync();
        }

        var sent = await Service<ICommunicationService>().SendTemplatedCommunication(new TemplatedCommunicationRequest { TemplateName = "PasswordReset", ToAddress = to });

        Assert.False(sent);
        Assert.Empty(Mail(to));
        await using var check = await Service<IDbContextFactory<WsmContext>>().CreateDbContextAsync();
        // The failure is recorded in WsmLogs under the method's name with an "Error sending
        // message:" prefix.
        Assert.True(await check.WsmLogs.AnyAsync(x => x.Method == "SendTemplatedCommunication" && x.Message.StartsWith("Error sending message:")));
    }
}
