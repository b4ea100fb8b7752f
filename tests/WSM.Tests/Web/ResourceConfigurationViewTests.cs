using System.Net;
using System.Security.Claims;
using AwsStandIn;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using WSM.Controllers;
using WSM.Tests.Database;
using WSM.ViewModels.Configuration;
using WSM.ViewModels.Resource;

namespace WSM.Tests.Web;

/// <summary>
/// A WsmFactory with its own database name, so these tests' rows are kept apart from the databases
/// other factories name.
/// </summary>
public class ResourceConfigurationViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_resources";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            // Drops the database before the base configuration runs, so the host this factory
            // builds starts from no rows; EnsureDeleted on a database that does not exist does
            // nothing.
            db.Database.EnsureDeleted();
        }

        base.ConfigureWebHost(builder);
    }
}

/// <summary>
/// The resource pages (regions, bundles, directories, images, e-mail templates) and the configuration
/// pages (tags, auto-provision profiles, password policy, accounts, domains, schedule and instance
/// types, branding, log file, AD validation), rendered from their actions over rows the tests put in,
/// and the posts that change data reaching their tables.
/// </summary>
[Collection("AWS stand-in")]
public class ResourceConfigurationViewTests : IClassFixture<ResourceConfigurationViewFactory>
{
    /// <summary>
    /// Account and Region go into the seeded configuration, account, bundles, images and
    /// directories. UserName is both the identity row EnsureBasics creates and the only claim
    /// Controller&lt;T&gt; puts on its principal.
    /// </summary>
    private const string Account = "444455556666";
    private const string Region = "eu-north-1";
    private const string UserName = "tester@portal.example";
    private readonly ResourceConfigurationViewFactory _factory;

    public ResourceConfigurationViewTests(ResourceConfigurationViewFactory factory) => _factory = factory;

    /// <summary>
    /// Opens a new context from the program's registered factory on each call; the caller disposes
    /// it, and a fresh context after a post reads the stored rows rather than tracked copies.
    /// </summary>
    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>The signed-in user's row (bundles, images and directories are scoped by it), the configuration and the account.</summary>
    private async Task EnsureBasics()
    {
        // UserManager is taken from a scope of its own, and the user is created only when missing,
        // because the factory and its database outlive a single test.
        using (var scope = _factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
            if (await users.FindByNameAsync(UserName) == null)
                Assert.True((await users.CreateAsync(new WsmUser { UserName = UserName, Email = UserName, FirstName = "Tess", LastName = "Ter", EmailConfirmed = true })).Succeeded);
        }

        await using var db = await Db();
        // Only the first test to run adds the configuration row; later tests reuse it, whatever
        // its values.
        if (!await db.PortalConfiguration.AnyAsync())
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ServiceUpdateFrequency = 15, ADPwd = "", ADUser = "", FQDN = "corp.example", NetBiosName = "CORP",
                Region = Region, AccountId = Account, WorkSpaces = true
            });
        // The account is matched by its id, so an account row that already exists with this id is
        // left as it is.
        if (!await db.AWSAccounts.AnyAsync(x => x.AccountId == Account))
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, AliasName = "views-account", MasterAccount = true, COVersion = "2.9.x" });
        // One save stores whichever of the two rows were added; if neither was added, it writes
        // nothing.
        await db.SaveChangesAsync();
    }

    /// <summary>A controller from the program's container, as the signed-in user, for the posts.</summary>
    private static T Controller<T>(IServiceScope scope) where T : Controller
    {
        // Request services come from the given scope, so the controller's dependencies and
        // anything resolved through HttpContext.RequestServices share it. The identity counts as
        // authenticated because an authentication type, "Test", is given.
        var http = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, UserName)], "Test")),
        };
        // ActivatorUtilities resolves the constructor's arguments from the scope, so the
        // controller itself need not be registered in the container.
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        // The controller context ties the controller to the hand-made HttpContext, so its User and
        // Request come from there; the route data and action descriptor are empty.
        controller.ControllerContext = new ControllerContext(new ActionContext(http, new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
        return controller;
    }

    /// <summary>
    /// Hands the action name and a call on a ResourceController to ViewRendering.RenderAsync over
    /// the program's services; the tests then search the string it returns.
    /// </summary>
    private Task<string> Resource(string action, Func<ResourceController, Task<IActionResult>> call) =>
        ViewRendering.RenderAsync<ResourceController>(_factory.Services, action, c => call(c));

    /// <summary>
    /// Does the same as Resource for ConfigurationController.
    /// </summary>
    private Task<string> Configuration(string action, Func<ConfigurationController, Task<IActionResult>> call) =>
        ViewRendering.RenderAsync<ConfigurationController>(_factory.Services, action, c => call(c));

    /// <summary>What a GET on the url answers through the program, as a link or an image sends it.</summary>
    private async Task<HttpStatusCode> Get(string url) =>
        (await _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync(url)).StatusCode;

    /// <summary>
    /// Seeds a region, bundle, image, directories, templates and a reminder, then renders each
    /// resource page and its edit or create views over them.
    /// </summary>
    [Fact]
    public async Task ResourcePagesRenderTheirRows()
    {
        await EnsureBasics();
        // global:: is needed because, inside this class, Region names the string constant.
        global::Models.Region region;
        Bundle bundle;
        Image image;
        EmailTemplate template, unused;
        EmailReminder reminder;
        await using (var db = await Db())
        {
            region = new global::Models.Region { SystemName = "ap-views-9", RegionName = "Views Region Nine", DrRegionName = "ap-views-8" };
            bundle = new Bundle { BundleId = "wsb-views9c", Name = "Views Bundle", AccountId = Account, Region = Region, ComputeType = "POWER", Description = "Views bundle", Owner = "444455556666", ImageId = "wsi-views9c", Byol = true };
            image = new Image { ImageId = "wsi-views9c", Name = "Views Image", Account = Account, Region = Region, Description = "Golden image nine", OperatingSystem = "WINDOWS", State = "AVAILABLE", UpdateAvailable = true };
            template = new EmailTemplate { TemplateName = "Welcome", Subject = "Welcome to views nine", Email = "<p>Hello {{givenName}}</p>", AutomatedReminder = true };
            // The UnusedReminder template is reused when present, so a second run on the same
            // database does not add another row with that name. A new template keeps Id 0 until it
            // is saved, and that 0 decides whether it is added.
            unused = await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == "UnusedReminder")
                     ?? new EmailTemplate { TemplateName = "UnusedReminder", Subject = "Unused views nine", Email = "<p>Unused</p>", DisableEmail = true };
            db.AddRange(region, bundle, image, template);
            if (unused.Id == 0) db.EmailTemplates.Add(unused);
            db.Directories.AddRange(
                new global::Models.Directory { DirectoryId = "d-views9c01", DirectoryName = "corp.views", DirectoryAlias = "views-alias", DirectoryType = "AD_CONNECTOR", DirectoryRegion = "eu-west-1", AccountId = Account, WorkSpaces = 7 },
                new global::Models.Directory { DirectoryId = "d-views9c02", DirectoryName = "standby.views", DirectoryRegion = "eu-west-1", AccountId = Account });
            // This first save gives unused its Id, which the reminder's EmailTemplateId needs
            // before the second save.
            await db.SaveChangesAsync();
            reminder = new EmailReminder { TemplateName = "UnusedReminder", Subject = "Reminder views nine", Email = "<p>Reminder</p>", FrequencyDays = 14, EmailTemplateId = unused.Id };
            db.EmailReminders.Add(reminder);
            await db.SaveChangesAsync();
        }

        var regions = await Resource("Regions", c => c.Regions());
        Assert.Contains("Views Region Nine", regions);
        Assert.Contains("ap-views-9", regions);
        // The regions page links each row to its change form by the region's generated Id.
        Assert.Contains($"/Resource/ChangeRegion/{region.Id}", regions);
        // DeleteRegion, and DeleteReminder below, post a form with its token; a GET, as a link or an image sends, reaches neither.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Resource/DeleteRegion/{region.Id}\"><button[^>]*>Delete</button><input name=\"__RequestVerificationToken\"", regions);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Resource/DeleteRegion/{region.Id}"));
        // ChangeRegion renders without the layout; the missing "<html" shows it is a partial view.
        var change = await Resource("ChangeRegion", c => c.ChangeRegion(region.Id));
        Assert.Contains("Views Region Nine", change);
        Assert.Contains("name=\"Region.AppStreamAvailable\"", change);
        Assert.DoesNotContain("<html", change);
        // AddRegion's action reads the public region catalogue from AWS; its view is rendered over the model it fills.
        var add = await Resource("AddRegion", c => Task.FromResult<IActionResult>(c.PartialView("AddRegion",
            new AddRegionViewModel { MRR = true, AvailableRegions = [new SelectListItem("Views South (ap-views-7)", "ap-views-7")] })));
        Assert.Contains("<option value=\"ap-views-7\">Views South (ap-views-7)</option>", add);
        Assert.Contains("__RequestVerificationToken", add);

        // Bundles is called with null as its only argument.
        var bundles = await Resource("Bundles", c => c.Bundles(null));
        Assert.Contains("wsb-views9c", bundles);
        Assert.Contains("Views Bundle", bundles);
        Assert.Contains("data-modal=\"/Resource/CreateBundle\"", bundles);
        Assert.Contains($"/Resource/EditBundle/{bundle.Id}", bundles);
        var editBundle = await Resource("EditBundle", c => c.EditBundle(bundle.Id));
        // The edit form preselects the bundle's ImageId and labels each option as "Name
        // (ImageId)".
        Assert.Contains("<option value=\"wsi-views9c\" selected=\"selected\">Views Image (wsi-views9c)</option>", editBundle);
        Assert.Contains("name=\"bundleId\" value=\"wsb-views9c\"", editBundle);
        // GRAPHICSPRO is in no seeded row, so the create form's compute-type list does not come
        // from the rows this test adds.
        var createBundle = await Resource("_CreateBundleModal", async c => await c.CreateBundle(Account));
        Assert.Contains($">Views Image</option>", createBundle);
        Assert.Contains("GRAPHICSPRO", createBundle);

        var directories = await Resource("Directories", c => c.Directories());
        Assert.Contains("d-views9c01", directories);
        Assert.Contains("views-alias", directories);
        Assert.Contains("/Resource/EditDirectoryAlias/d-views9c01", directories);
        // The alias form also lists d-views9c02, the directory that was seeded without an alias.
        var alias = await Resource("EditDirectoryAlias", c => c.EditDirectoryAlias("d-views9c01"));
        Assert.Contains("value=\"views-alias\"", alias);
        Assert.Contains("d-views9c02", alias);

        var images = await Resource("Images", c => c.Images());
        Assert.Contains("Views Image", images);
        Assert.Contains("/Resource/CreateUpdatedWorkspaceImage/wsi-views9c", images);
        Assert.Contains("/Resource/ViewImage/wsi-views9c", images);
        // ViewImage offers the stored regions as copy destinations, and that includes ap-views-9
        // seeded above.
        var viewImage = await Resource("ViewImage", c => c.ViewImage("wsi-views9c"));
        Assert.Contains("Golden image nine", viewImage);
        Assert.Contains("<option value=\"ap-views-9\">", viewImage);
        // A new name that contains a space renders the page with the "must not contain spaces"
        // message.
        var copy = await Resource("CopyImage", c => c.CopyImage(new CopyImageViewModel { CopyImage = new Image { ImageId = "wsi-views9c", Name = "has space" }, DestinationRegion = "ap-views-9" }));
        Assert.Contains("must not contain spaces", copy);

        var templates = await Resource("EmailTemplates", c => c.EmailTemplates());
        // Reminders are deleted by a form whose button holds only an icon element, followed by the
        // antiforgery token.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Resource/DeleteReminder/{reminder.Id}\"><button[^>]*><i[^>]*></i></button><input name=\"__RequestVerificationToken\"", templates);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Resource/DeleteReminder/{reminder.Id}"));

        var editTemplate = await Resource("EditEmailTemplate", c => c.EditEmailTemplate(template.Id));
        Assert.Contains("value=\"Welcome to views nine\"", editTemplate);
        Assert.Contains("<p>Hello {{givenName}}</p>", editTemplate);
        Assert.Contains("id=\"EmailTemplateForm\"", editTemplate);
        var editReminder = await Resource("EditEmailReminder", c => c.EditEmailReminder(reminder.Id));
        Assert.Contains("value=\"Reminder views nine\"", editReminder);
        Assert.Contains("name=\"FrequencyDays\" value=\"14\"", editReminder);
        // The new-reminder form carries the UnusedReminder template's subject; the assert reads
        // unused.Subject because an older row may hold a different subject.
        var newReminder = await Resource("CreateEmailReminder", c => c.CreateEmailReminder());
        Assert.Contains($"value=\"{unused.Subject}\"", newReminder);
    }

    /// <summary>
    /// Seeds a tag with a value, a profile, a password policy, a schedule, an instance type and a
    /// domain account, then renders each configuration page over them.
    /// </summary>
    [Fact]
    public async Task ConfigurationPagesRenderTheirRows()
    {
        await EnsureBasics();
        TagName tag;
        AutoProvision profile;
        CustomPassword policy;
        Ec2ScheduleType schedule;
        Ec2InstanceType instance;
        AWSAccount account;
        DirectoryAccount domain;
        await using (var db = await Db())
        {
            tag = new TagName { Name = "CostCentreNine", FixedValues = true, ShowColumn = true };
            db.TagNames.Add(tag);
            // The tag is saved first, because its generated Id is the TagNameId of the value added
            // next.
            await db.SaveChangesAsync();
            db.TagValues.Add(new TagValue { TagNameId = tag.Id, Value = "CC-9001" });
            db.Directories.Add(new global::Models.Directory { DirectoryId = "d-cfg9c", DirectoryName = "cfg.views", DirectoryRegion = Region, AccountId = Account });
            db.Bundles.Add(new Bundle { BundleId = "wsb-cfg9c", Name = "Config Bundle", AccountId = Account, Region = Region, Owner = "444455556666" });
            profile = new AutoProvision { GroupName = "WS-Views-Group", AccountId = Account, DirectoryId = "d-cfg9c", BundleId = "wsb-cfg9c", Region = Region, Mode = "AUTO_STOP", EnableProfile = true };
            policy = new CustomPassword { Domain = "views.example", Subject = "Password expiry nine", EmailText = "Change it", PasswordText = "Rules" };
            schedule = new Ec2ScheduleType { ScheduleName = "Office Nine", WeekdayStart = new TimeSpan(8, 30, 0), WeekdayStop = new TimeSpan(18, 0, 0) };
            instance = new Ec2InstanceType { FriendlyName = "Builder Nine", InstanceType = "t3.large", Region = Region, AwsAccountId = Account, Enabled = true, VolumeSizeGB = 60 };
            domain = new DirectoryAccount { PasswordDecrypted = "Pass-nine1", DirectoryId = "d-cfg9c", Domain = "cfg.views", NetBios = "CFGVIEWS", Account = "svc-views", DefaultOu = "OU=Views,DC=cfg" };
            db.AddRange(profile, policy, schedule, instance, domain);
            // The profile's Id exists only after this save, and the AutoProvisionTag below needs
            // it.
            await db.SaveChangesAsync();
            db.AutoProvisionTags.Add(new AutoProvisionTag { ProfileId = profile.Id, TagName = "CostCentreNine", TagValue = "CC-9001" });
            await db.SaveChangesAsync();
            // The account is read back rather than built here, because an earlier test may have
            // added it; EditAccount needs its Id.
            account = await db.AWSAccounts.FirstAsync(x => x.AccountId == Account);
        }

        // FixedTags is given the tag as CurrentTag, so the page lists that tag's values.
        var fixedTags = await Configuration("FixedTags", c => c.FixedTags(new FixedTagsViewModel { CurrentTag = tag.Id }));
        Assert.Contains("CostCentreNine", fixedTags);
        Assert.Contains("CC-9001", fixedTags);
        Assert.Contains($"/Configuration/AddTagValue/{tag.Id}", fixedTags);
        // The removals below post a form with its token; a GET, as a link or an image sends, reaches none.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Configuration/RemoveTagName/{tag.Id}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", fixedTags);
        // The value's Id is matched with \d+ because the test keeps no reference to the TagValue
        // row.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Configuration/RemoveTagValue/\\d+\\?currentTagId={tag.Id}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", fixedTags);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Configuration/RemoveTagName/{tag.Id}"));
        // The ids here need not exist: GET is refused by the route's method before any row is
        // looked up.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Configuration/RemoveTagValue/1?currentTagId={tag.Id}"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get("/Configuration/RemoveAccount/1"));
        Assert.Contains("name=\"Name\"", await Configuration("AddTagName", c => c.AddTagName()));
        Assert.Contains($"name=\"TagNameId\" value=\"{tag.Id}\"", await Configuration("AddTagValue", c => c.AddTagValue(tag.Id)));
        Assert.Contains("<option value=\"CC-9001\">CC-9001</option>", await Configuration("GetTagValue", c => c.GetTagValue(tag.Id)));

        var autoProvision = await Configuration("AutoProvision", c => c.AutoProvision());
        Assert.Contains("WS-Views-Group", autoProvision);
        Assert.Contains($"/Configuration/EditProfile/{profile.Id}", autoProvision);
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Configuration/DeleteProfile/{profile.Id}\"><button[^>]*>Delete</button><input name=\"__RequestVerificationToken\"", autoProvision);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Configuration/DeleteProfile/{profile.Id}"));
        var editProfile = await Configuration("EditProfile", c => c.EditProfile(profile.Id));
        Assert.Contains("value=\"WS-Views-Group\"", editProfile);
        Assert.Contains("<option selected=\"selected\" value=\"wsb-cfg9c\">Config Bundle</option>", editProfile);
        Assert.Contains("<td>CC-9001</td>", editProfile);
        // AddProfile renders the EditProfile view with a form that posts to SaveProfile.
        Assert.Contains("action=\"/Configuration/SaveProfile\"", await Configuration("EditProfile", c => c.AddProfile()));
        Assert.Contains("wsb-cfg9c", await Configuration("GetBundles", c => c.GetBundles(Account, Region)));

        // DomainPasswordPolicy is called with the policy's Id and null.
        var passwords = await Configuration("DomainPasswordPolicy", c => c.DomainPasswordPolicy(policy.Id, null));
        Assert.Contains("views.example", passwords);
        Assert.Contains("value=\"Password expiry nine\"", passwords);
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Configuration/RemoveDomainPasswordPolicy/{policy.Id}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", passwords);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Configuration/RemoveDomainPasswordPolicy/{policy.Id}"));

        var editAccount = await Configuration("EditAccount", c => c.EditAccount(account.Id));
        Assert.Contains("value=\"views-account\"", editAccount);
        Assert.Contains("action=\"/Configuration/EditAccount\"", editAccount);
        Assert.Contains("action=\"/Configuration/AddAccount\"", await Configuration("EditAccount", c => c.AddAccount()));
        var editDomain = await Configuration("EditDomain", c => c.EditDomain(domain.Id));
        Assert.Contains("value=\"CFGVIEWS\"", editDomain);
        Assert.Contains("value=\"OU=Views,DC=cfg\"", editDomain);

        var editSchedule = await Configuration("EditScheduleType", c => c.EditScheduleType(schedule.Id));
        Assert.Contains("value=\"Office Nine\"", editSchedule);
        // A TimeSpan of 8 hours 30 minutes is rendered in the time input as "08:30".
        Assert.Contains("name=\"WeekdayStart\" value=\"08:30\"", editSchedule);
        Assert.Contains("action=\"/Configuration/AddScheduleType\"", await Configuration("EditScheduleType", c => c.AddScheduleType()));
        var editInstance = await Configuration("EditInstanceType", c => c.EditInstanceType(instance.Id));
        Assert.Contains("value=\"t3.large\"", editInstance);
        Assert.Contains("action=\"/Configuration/AddInstanceType\"", await Configuration("EditInstanceType", c => c.AddInstanceType()));

        Assert.Contains("action=\"/Configuration/SignInBranding\"", await Configuration("Branding", c => c.Branding()));
        // A three-byte file named logo.jpg is refused, and the page shows the PNG-only message.
        var file = new FormFile(new MemoryStream([1, 2, 3]), 0, 3, "file", "logo.jpg");
        Assert.Contains("File must be of type PNG", await Configuration("PortalBranding", c => c.PortalBranding(file)));

        // The log goes under BaseDirectory plus "\\Logs", named ServiceLog_ with today's short
        // date, its slashes turned into underscores; a date shown as d/m/y becomes d_m_y.
        var logFolder = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
        System.IO.Directory.CreateDirectory(logFolder);
        await System.IO.File.WriteAllTextAsync(Path.Combine(logFolder, "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt"), "first line nine\nlast line nine\n");
        var log = await Configuration("ViewLogFile", c => c.ViewLogFile());
        // The last line is found before the first, so the page shows the file's lines in reverse
        // order.
        Assert.True(log.IndexOf("last line nine", StringComparison.Ordinal) < log.IndexOf("first line nine", StringComparison.Ordinal));

        // The AD validation page is rendered from its action, and its table includes a "Test
        // Create User" row.
        var validation = await Configuration("ValidateActiveDirectoryAjax", c => c.ValidateActiveDirectoryAjax());
        Assert.Contains("<td>Test Create User</td>", validation);
    }

    /// <summary>
    /// Seeds a region, a schedule and a template, posts changes to them through controllers built
    /// by Controller&lt;T&gt;, then reads each table back.
    /// </summary>
    [Fact]
    public async Task FormPostsReachTheirTables()
    {
        await EnsureBasics();
        global::Models.Region region;
        Ec2ScheduleType schedule;
        EmailTemplate template;
        await using (var db = await Db())
        {
            region = new global::Models.Region { SystemName = "ap-post-9", RegionName = "Post Region Nine" };
            schedule = new Ec2ScheduleType { ScheduleName = "Before Nine", WeekdayStart = new TimeSpan(9, 0, 0) };
            template = new EmailTemplate { TemplateName = "PostNine", Subject = "Before", Email = "<p>Before</p>" };
            db.AddRange(region, schedule, template);
            await db.SaveChangesAsync();
        }

        using (var scope = _factory.Services.CreateScope())
        {
            var configuration = Controller<ConfigurationController>(scope);
            // The name is posted with spaces around it; the SingleAsync on "SavedTagNine" below
            // shows it was stored trimmed, and as the only row with that name.
            Assert.Contains("true", Json(await configuration.AddTagName(new AddTagNameViewModel { Name = " SavedTagNine ", FixedValues = true })));
            // The result is not checked here; the read below shows the new name and stop time were
            // stored.
            await configuration.EditScheduleType(new EditScheduleViewModel { Id = schedule.Id, ScheduleName = "After Nine", WeekdayStart = new TimeSpan(7, 15, 0), WeekdayStop = new TimeSpan(16, 45, 0) });
            Assert.IsType<RedirectToActionResult>(await configuration.DomainPasswordPolicy(new DomainPasswordViewModel { Domain = "posted.example", Subject = "Posted nine", EmailText = "e", PasswordText = "p" }));

            var resource = Controller<ResourceController>(scope);
            // Only the Region object is posted, with its Id, so the action knows which row to
            // change.
            Assert.Contains("true", Json(await resource.ChangeRegion(new ChangeRegionViewModel { Region = new global::Models.Region { Id = region.Id, RegionName = region.RegionName, AppStreamAvailable = true, DrRegionName = "ap-post-8" } })));
            // The subject, message and flag are posted at the top of the model; Email carries only
            // the Id of the template to change.
            Assert.Contains("true", Json(await resource.EditEmailTemplate(new EmailTemplatesViewModel { Email = new EmailTemplate { Id = template.Id }, Subject = "After", Message = "<p>After</p>", DisableEmail = true })));
        }

        await using (var db = await Db())
        {
            var tag = await db.TagNames.SingleAsync(x => x.Name == "SavedTagNine");
            Assert.True(tag.FixedValues);
            var savedSchedule = await db.Ec2ScheduleTypes.SingleAsync(x => x.Id == schedule.Id);
            Assert.Equal("After Nine", savedSchedule.ScheduleName);
            Assert.Equal(new TimeSpan(16, 45, 0), savedSchedule.WeekdayStop);
            Assert.Equal("Posted nine", (await db.CustomPasswords.SingleAsync(x => x.Domain == "posted.example")).Subject);
            var savedRegion = await db.Regions.SingleAsync(x => x.Id == region.Id);
            Assert.True(savedRegion.AppStreamAvailable);
            Assert.Equal("ap-post-8", savedRegion.DrRegionName);
            var savedTemplate = await db.EmailTemplates.SingleAsync(x => x.Id == template.Id);
            // The posted Message is stored in the template's Email column.
            Assert.Equal(("After", "<p>After</p>", true), (savedTemplate.Subject, savedTemplate.Email, savedTemplate.DisableEmail));
        }
    }

    [Fact]
    public async Task CopyImageCopiesTheStoredImageFromItsRegion()
    {
        await EnsureBasics();
        await using (var db = await Db())
        {
            db.Images.Add(new Image { ImageId = "wsi-copy19", Name = "Copy Source", Account = Account, Region = Region, State = "AVAILABLE" });
            await db.SaveChangesAsync();
        }
        StandInState.Reset($$"""
            { "DefaultAccount": "{{Account}}", "Accounts": { "{{Account}}": { "Regions": { "{{Region}}": {
              "WorkspaceImages": [ { "ImageId": "wsi-copy19", "Name": "Copy Source", "State": "AVAILABLE", "OperatingSystem": { "Type": "WINDOWS" } } ] } } } } }
            """);

        // The form posts the image id, the new name and description, not the region.
        var copy = await Resource("CopyImage", c => c.CopyImage(new CopyImageViewModel { CopyImage = new Image { ImageId = "wsi-copy19", Name = "CopyNineteen" }, DestinationRegion = "eu-west-1" }));

        Assert.DoesNotContain("alert-danger", copy);
        Assert.Contains("\"CopyNineteen\"", StandInState.Export());
    }

    /// <summary>
    /// A profile with UseMultipleDirectories set and no DirectoryId or BundleId must still be
    /// listed, and the page must not show "DELETED".
    /// </summary>
    [Fact]
    public async Task AutoProvisionListKeepsAMultiDirectoryProfile()
    {
        await EnsureBasics();
        await using (var db = await Db())
        {
            db.AutoProvision.Add(new AutoProvision { GroupName = "WS-Multi-Nineteen", AccountId = Account, Region = Region, Mode = "AUTO_STOP", UseMultipleDirectories = true });
            await db.SaveChangesAsync();
        }

        var page = await Configuration("AutoProvision", c => c.AutoProvision());
        Assert.Contains("WS-Multi-Nineteen", page);
        Assert.DoesNotContain("DELETED", page);
    }

    /// <summary>
    /// Posts a new instance type with a volume size, encryption and an EC2 role, then reads the
    /// stored row.
    /// </summary>
    [Fact]
    public async Task AddInstanceTypeStoresTheVolumeEncryptionAndRole()
    {
        await EnsureBasics();
        using (var scope = _factory.Services.CreateScope())
            await Controller<ConfigurationController>(scope).AddInstanceType(new EditInstanceTypeViewModel
                { FriendlyName = "Added Nineteen", InstanceType = "t3.medium", Region = Region, AwsAccountId = Account, VolumeSizeGB = 120, Encrypted = true, Ec2Role = "role-nineteen" });

        await using var db = await Db();
        var added = await db.Ec2InstanceTypes.SingleAsync(x => x.FriendlyName == "Added Nineteen");
        // The tuple compares all three stored values in one assert.
        Assert.Equal((120, true, "role-nineteen"), (added.VolumeSizeGB, added.Encrypted, added.Ec2Role));
    }

    /// <summary>
    /// Asserts the result is a JsonResult and serializes its Value, so tests can search for "true";
    /// the search matches any true field.
    /// </summary>
    private static string Json(IActionResult result) => System.Text.Json.JsonSerializer.Serialize(Assert.IsType<JsonResult>(result).Value);
}
