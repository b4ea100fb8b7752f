using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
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

/// <summary>The program over a fresh database of its own, asking the licence stand-in that the test gives it.</summary>
public class SetupWizardFactory : WsmFactory
{
    /// <summary>
    /// Read when the host is built, so the test constructors set it before the factory first
    /// creates a client or resolves services.
    /// </summary>
    public string LicensingUrl { get; set; }

    protected override string Database => "wsm_test_setup";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Drops this factory's database before the host is built, so each run starts without a
        // configuration row.
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            db.Database.EnsureDeleted();
        }

        base.ConfigureWebHost(builder);
        // Points the program's AppInfo:LicensingUrl setting at the URL the test supplied.
        builder.UseSetting("AppInfo:LicensingUrl", LicensingUrl);
    }
}

/// <summary>
/// The setup wizard through HTTP as a new user goes through it: the passwords it is given are
/// bound into its model, checked and used.
/// </summary>
[Collection("Licence stand-in")]
public class SetupWizardTests : IClassFixture<SetupWizardFactory>
{
    private readonly SetupWizardFactory _factory;

    /// <summary>
    /// Copies the licence service's URL into the factory before anything builds its host.
    /// </summary>
    public SetupWizardTests(LicenceRefusingFactory licence, SetupWizardFactory factory)
    {
        factory.LicensingUrl = licence.LicensingUrl;
        _factory = factory;
    }

    /// <summary>
    /// Reads a required environment variable; a missing one stops the test with a message naming
    /// the variable and the script that sets it.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run the tests through stubs/test.sh.");

    [Fact]
    public async Task SmtpCheckWithAPasswordSendsTheTestMailAndTheFinalStepIsRefusedByTheLicence()
    {
        // Redirects are not followed, so the 302 from creating the admin account can be asserted.
        // The client keeps cookies, so the antiforgery cookie from the first page goes with every
        // post.
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var page = await client.GetStringAsync("/Setup/Configuration");
        // The token comes from the hidden input on the configuration page and is reused for every
        // post below.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(token);
        var admin = await client.PostAsync("/Setup/CreateAdminAccount", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["FirstName"] = "Ada", ["LastName"] = "Min", ["Email"] = "admin16@portal.example", ["Password"] = "Admin-Pass16!",
            ["ConfirmPassword"] = "Admin-Pass16!", ["__RequestVerificationToken"] = token,
        }));
        Assert.Equal(HttpStatusCode.Redirect, admin.StatusCode);

        // A fresh recipient address for each run lets the .eml search find this run's message
        // among older files.
        var to = $"u{Guid.NewGuid():N}@mail.example";
        var smtp = new Dictionary<string, string>
        {
            ["SMTPServer"] = "127.0.0.1", ["SMTPPort"] = Setting("WSM_SMTP_PORT"), ["SMTPUser"] = Setting("WSM_SMTP_USER"),
            ["SMTPPwdDecrypted"] = Setting("WSM_SMTP_PASSWORD"), ["SMTPTLS"] = "false", ["FromEmail"] = "setup16@wsm.example",
            ["SmtpTestRecipient"] = to, ["__RequestVerificationToken"] = token,
        };
        var checkedSmtp = await client.PostAsync("/Setup/ValidateSmtp", new FormUrlEncodedContent(smtp));
        Assert.Equal(HttpStatusCode.OK, checkedSmtp.StatusCode);
        var result = JsonDocument.Parse(await checkedSmtp.Content.ReadAsStringAsync()).RootElement;
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The mail server writes each message as a .eml file in the drop folder; one of them must
        // name the recipient in angle brackets.
        Assert.Contains(System.IO.Directory.GetFiles(Setting("WSM_SMTP_DIR"), "*.eml"), f => File.ReadAllText(f).Contains($"<{to}>"));

        // The final post repeats the SMTP fields and adds the ticket that ValidateSmtp returned,
        // along with the account, region and directory values.
        var final = new Dictionary<string, string>(smtp)
        {
            ["SmtpValidationTicket"] = result.GetProperty("ticket").GetString(), ["Id"] = Guid.NewGuid().ToString(),
            ["Account"] = "123456789012", ["Region"] = "eu-west-2", ["ADDomain"] = "localhost", ["NetBiosName"] = "LOCALHOST",
            ["FQDN"] = "localhost", ["DefaultUserOU"] = "OU=Users,DC=localhost", ["ADUser"] = Setting("WSM_LDAP_BIND_DN"),
            ["ADPwdDecrypted"] = Setting("WSM_LDAP_PASSWORD"), ["RemoteUser"] = "remote16", ["RemotePwdDecrypted"] = "Remote-Pass16",
        };
        // A licence refusal still answers 200; the failure is carried in success=false and in an
        // error under Id.
        var created = await client.PostAsync("/Setup/CreateConfiguration", new FormUrlEncodedContent(final));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var refused = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement;
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Contains("Unable to validate license key", refused.GetProperty("errors").GetProperty("Id").ToString());

        // A context opened straight on the database name shows that the refused step stored no
        // configuration row.
        await using var db = WsmContextPostgresTests.CreateContext("wsm_test_setup");
        Assert.False(await db.PortalConfiguration.AnyAsync());
    }
}

/// <summary>
/// Keeps SetupWizardFactory's licence setting and database drop, but uses its own database.
/// </summary>
public class SettingsPageFactory : SetupWizardFactory
{
    protected override string Database => "wsm_test_settings";
}

/// <summary>
/// The Settings page and the domain pages through HTTP, signed in as the program's administrator,
/// over the configuration that setup stores (its passwords written through their setters). The
/// page asks the licensing server, here the licence stand-in, for the licence it shows.
/// </summary>
[Collection("Licence stand-in")]
public class SettingsPageTests : IClassFixture<SettingsPageFactory>
{
    private const string Account = "161616161616";
    private readonly SettingsPageFactory _factory;

    public SettingsPageTests(LicenceRefusingFactory licence, SettingsPageFactory factory)
    {
        factory.LicensingUrl = licence.LicensingUrl;
        _factory = factory;
    }

    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>A client with the Identity cookie of the seeded administrator, issued by the program's own sign-in.</summary>
    private async Task<HttpClient> SignedIn()
    {
        // Seeds the configuration, custom settings and account only once per database; later tests
        // reuse the rows and any changes earlier tests made to them.
        await using (var db = await Db())
        {
            if (!await db.PortalConfiguration.AnyAsync())
            {
                var configuration = new PortalConfiguration
                {
                    Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADUser = "svc-settings", FQDN = "settings.example", NetBiosName = "SETTINGS",
                    Region = "eu-west-2", AccountId = Account, SMTPServer = "smtp.before.example", SMTPPort = 25, SMTPUser = "mailer16",
                    FromEmail = "portal16@settings.example", ADPwdDecrypted = "Dir-Pass16", SMTPPwdDecrypted = "Mail-Pass16",
                };
                db.PortalConfiguration.Add(configuration);
                db.CustomSettings.Add(new CustomSettings { PasswordExpiryDays = 14, UpdateFrequency = 6, TenantId = "" });
                db.AWSAccounts.Add(new AWSAccount { AccountId = Account, AliasName = "settings-account", MasterAccount = true });
                await db.SaveChangesAsync();
            }
        }

        string cookie;
        using (var scope = _factory.Services.CreateScope())
        {
            // The sign-in writes its Set-Cookie headers into this hand-made context's response,
            // which is where the cookie is read from.
            var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            var signIn = scope.ServiceProvider.GetRequiredService<SignInManager<WsmUser>>();
            signIn.Context = http;
            // Signs in as the administrator account that the program itself seeds under this
            // e-mail address.
            await signIn.SignInAsync(await signIn.UserManager.FindByEmailAsync("superadmin@portal.example"), isPersistent: false);
            // Keeps only name=value from each Set-Cookie header and joins them as a Cookie header:
            // "A=1; path=/; httponly" becomes "A=1".
            cookie = string.Join("; ", http.Response.Headers.SetCookie.Select(c => c!.Split(';')[0]));
        }

        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Added to the client's default headers, so every request from this client carries the
        // administrator's cookie.
        client.DefaultRequestHeaders.Add("Cookie", cookie);
        return client;
    }

    /// <summary>What a browser posts from the page's form with that id: its inputs, checked boxes only.</summary>
    private static Dictionary<string, string> FormFields(string page, string formId)
    {
        // Singleline lets .*? span lines, and the lazy match stops at the first </form> after the
        // form's opening tag.
        var form = Regex.Match(page, $"<form id=\"{formId}\".*?</form>", RegexOptions.Singleline).Value;
        Assert.NotEmpty(form);
        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match input in Regex.Matches(form, "<input [^>]*>"))
        {
            // Returns "" when the attribute is missing, because a failed match's group value is
            // empty, and HTML-decodes the value it finds.
            string Attribute(string name) => WebUtility.HtmlDecode(Regex.Match(input.Value, $" {name}=\"([^\"]*)\"").Groups[1].Value);
            // An unchecked box is skipped, as a browser would not send it.
            if (Attribute("type") == "checkbox" && !input.Value.Contains("checked=\"checked\""))
                continue;
            fields.Add(new(Attribute("name"), Attribute("value")));
        }
        // A checked box comes before its hidden "false": the first value binds, as in the browser.
        return fields.GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().Value);
    }

    [Fact]
    public async Task SettingsPageShowsTheStoredSmtpValuesAndItsSmtpFormSavesThem()
    {
        using var client = await SignedIn();
        var response = await client.GetAsync("/Configuration/Settings");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var page = await response.Content.ReadAsStringAsync();
        var smtp = FormFields(page, "formSmtp");
        Assert.Equal("smtp.before.example", smtp["Smtp.SMTPServer"]);
        Assert.Equal("portal16@settings.example", smtp["Smtp.FromEmail"]);
        Assert.Equal("14", smtp["Smtp.PasswordExpiryDays"]);
        // The password input is rendered empty even though a password is stored.
        Assert.Equal("", smtp["Smtp.SMTPPassword"]);

        // Only the server changes; every other field is posted back as the page rendered it.
        smtp["Smtp.SMTPServer"] = "smtp.after.example";
        var saved = await client.PostAsync("/Configuration/SaveChangesSmtp", new FormUrlEncodedContent(smtp));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        await using var db = await Db();
        // AsNoTracking, together with SingleAsync, reads the one stored row as it is in the
        // database now.
        var stored = await db.PortalConfiguration.AsNoTracking().SingleAsync();
        Assert.Equal(("smtp.after.example", 25, "mailer16", "portal16@settings.example"), (stored.SMTPServer, stored.SMTPPort, stored.SMTPUser, stored.FromEmail));
        // The password left blank keeps the stored one, still readable.
        Assert.Equal("Mail-Pass16", stored.SMTPPwdDecrypted);
        // The PasswordExpiryDays value posted from the form keeps the stored 14.
        Assert.Equal(14, (await db.CustomSettings.AsNoTracking().SingleAsync()).PasswordExpiryDays);
    }

    [Fact]
    public async Task DomainAddedThroughAddDomainOpensItsEditPage()
    {
        using var client = await SignedIn();
        await using (var db = await Db())
        {
            db.Directories.Add(new global::Models.Directory { DirectoryId = "d-settings16", DirectoryName = "corp16.example", DirectoryRegion = "eu-west-2", AccountId = Account });
            await db.SaveChangesAsync();
        }

        // Posts a new domain account for the directory seeded above, without an antiforgery token.
        var added = await client.PostAsync("/Configuration/AddDomain", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["DirectoryId"] = "d-settings16", ["Domain"] = "corp16.example", ["NetBios"] = "CORP16", ["Account"] = "svc-corp16",
            ["Password"] = "Domain-Pass16", ["DefaultOu"] = "OU=Sixteen,DC=corp16",
        }));
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        int id;
        await using (var db = await Db())
        {
            // The new row's Id is read from the table, because the post's answer does not carry
            // it.
            id = (await db.DirectoryAccounts.SingleAsync(x => x.DirectoryId == "d-settings16")).Id;
        }

        var edit = await client.GetAsync($"/Configuration/EditDomain/{id}");
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        Assert.Contains("value=\"CORP16\"", await edit.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SettingsPageLinksEachDomainAndAccountToItsEditPageAndItsRemoveDeletesTheDomain()
    {
        using var client = await SignedIn();
        // Two domain accounts are added straight to the table, with their Password set directly.
        var domains = new[] { "one25", "two25" }.Select(n => new DirectoryAccount
        {
            DirectoryId = "d-" + n, Domain = n + ".example", Account = "svc-" + n, Password = "x", NetBios = n.ToUpperInvariant(), TenantId = ""
        }).ToList();
        var accounts = new[] { "252525252525", "252525252526" }.Select(id => new AWSAccount { AccountId = id, AliasName = "alias-" + id, DefaultRegion = "eu-west-1" }).ToList();
        await using (var db = await Db())
        {
            db.DirectoryAccounts.AddRange(domains);
            db.AWSAccounts.AddRange(accounts);
            await db.SaveChangesAsync();
        }

        var page = await client.GetStringAsync("/Configuration/Settings");
        foreach (var domain in domains)
            Assert.Contains($"data-modal=\"/Configuration/EditDomain/{domain.Id}\"", page);
        foreach (var account in accounts)
            Assert.Contains($"data-modal=\"/Configuration/EditAccount/{account.Id}\"", page);

        // Takes the removal URL from the page's removeSettingsItem call for the first domain.
        var remove = Regex.Match(page, $"removeSettingsItem\\(this, '(/Configuration/RemoveDomain/{domains[0].Id})'\\)").Groups[1].Value;
        // The page's script posts the page's token; without it the removal is refused.
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // A post with no body is refused with 400, and the same post with the token succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync(remove, null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(remove, new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }))).StatusCode);
        await using var check = await Db();
        // Of the two domains ending in "25.example", only two25 is left.
        Assert.Equal(["two25.example"], await check.DirectoryAccounts.Where(x => x.Domain.EndsWith("25.example")).Select(x => x.Domain).ToListAsync());
    }

    [Fact]
    public async Task DomainPasswordPolicyNewLinkOnAnOpenedPolicyOpensABlankForm()
    {
        using var client = await SignedIn();
        var policy = new CustomPassword { Domain = "opened29.example", Subject = "s", EmailText = "e", PasswordText = "p" };
        await using (var db = await Db())
        {
            db.CustomPasswords.Add(policy);
            await db.SaveChangesAsync();
        }

        // Opens the page for a stored policy, then follows its "new entry" link.
        var page = await client.GetStringAsync($"/Configuration/DomainPasswordPolicy/{policy.Id}");
        var link = Regex.Match(page, "href=\"([^\"]*newEntry=true)\"").Groups[1].Value;
        Assert.Equal("/Configuration/DomainPasswordPolicy?newEntry=true", link);
        // Following the link gives a form without the opened policy's domain.
        Assert.DoesNotContain("value=\"opened29.example\"", await client.GetStringAsync(link));
    }
}
