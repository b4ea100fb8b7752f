/*
 * Renders the post-provisioning package and profile pages and the provisioning dashboard from
 * their actions over rows the tests insert, then calls the create and deploy actions directly and
 * reads back the rows they write. Package builds an enabled MSI package row whose object key and
 * detection path are derived from its name and version. Controller builds a controller with a
 * signed-in HTTP context, route data and TempData, so post actions that redirect can run outside
 * the request pipeline. The factory gives this class its own database, dropped before the host
 * starts, and its tests share it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Models.Dto;
using Models.Enums;
using WSM.Controllers;
using WSM.Tests.Database;

namespace WSM.Tests.Web;

/// <summary>
/// Same pattern as the portal fixture: a database of its own, dropped before the base factory
/// configures the host.
/// </summary>
public class ProvisioningViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_provisioning";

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
/// The post-provisioning package and profile pages and the provisioning dashboard, rendered from
/// their actions over rows the tests put in. The pages read the account "default" (no accountId claim).
/// </summary>
public class ProvisioningViewTests : IClassFixture<ProvisioningViewFactory>
{
    private readonly ProvisioningViewFactory _factory;

    public ProvisioningViewTests(ProvisioningViewFactory factory) => _factory = factory;

    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>
    /// For example, Package("PkgNotepadPlus", "8.6.4") has the object key
    /// apps/PkgNotepadPlus/8.6.4/setup.msi, which the Edit page is expected to show.
    /// </summary>
    private static PostProvisioningPackage Package(string name, string version) => new()
    {
        Id = Guid.NewGuid(), AccountId = "default", Region = "eu-west-2", Name = name, Version = version,
        InstallerType = InstallerType.MSI, BucketName = "pkg-bucket", ObjectKey = $"apps/{name}/{version}/setup.msi", MsiArgs = "/norestart",
        DetectMode = DetectMode.FilePath, DetectFilePath = $@"C:\Program Files\{name}\{name}.exe", IsEnabled = true,
        CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
    };

    /// <summary>A controller from the program's container, as a signed-in user, for the posts.</summary>
    private static T Controller<T>(IServiceScope scope) where T : Controller
    {
        // The user carries only a Name claim and no account claim, which is why the rows written
        // through these controllers get the account "default".
        var http = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "tester@portal.example")], "Test")),
        };
        var route = new Microsoft.AspNetCore.Routing.RouteData();
        // The route value is the type name without its suffix: PostProvisioningController gives
        // PostProvisioning.
        route.Values["controller"] = typeof(T).Name[..^"Controller".Length];
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext(new ActionContext(http, route, new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
        // TempData comes from the program's own factory and is bound to the same HTTP context.
        controller.TempData = scope.ServiceProvider.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http);
        return controller;
    }

    [Fact]
    public async Task PackagePagesShowThePackagesAndTheCreatePostReachesItsTable()
    {
        var package = Package("PkgNotepadPlus", "8.6.4");
        await using (var db = await Db())
        {
            db.PostProvisioningPackages.Add(package);
            await db.SaveChangesAsync();
        }

        var index = await ViewRendering.RenderAsync<PostProvisioningController>(_factory.Services, "Index", c => c.Index(default));
        Assert.Contains("PkgNotepadPlus", index);
        Assert.Contains("8.6.4", index);
        // Each listed package links to its Edit page by id.
        Assert.Contains($"/PostProvisioning/Edit/{package.Id}", index);

        var edit = await ViewRendering.RenderAsync<PostProvisioningController>(_factory.Services, "Edit", c => c.Edit(package.Id, default));
        Assert.Contains("apps/PkgNotepadPlus/8.6.4/setup.msi", edit);
        Assert.Contains(package.Id.ToString(), edit);
        Assert.Contains("action=\"/PostProvisioning/Edit\"", edit);
        Assert.Contains("name=\"__RequestVerificationToken\"", edit);

        var create = await ViewRendering.RenderAsync<PostProvisioningController>(_factory.Services, "Create", c => Task.FromResult(c.Create()));
        Assert.Contains("action=\"/PostProvisioning/Create\"", create);
        // A new package form comes with /S already filled in as the silent arguments.
        Assert.Contains("value=\"/S\"", create);

        using (var scope = _factory.Services.CreateScope())
        {
            // The posted model carries no account, so the "default" stored with the row comes from
            // the controller.
            var result = await Controller<PostProvisioningController>(scope).Create(new PostProvisioningPackageEditVm
            {
                Name = "PkgPosted", Version = "1.0", BucketName = "pkg-bucket", ObjectKey = "apps/posted/setup.exe",
                InstallerType = InstallerTypeVm.EXE, SilentArgs = "/S", DetectMode = DetectModeVm.FilePath, DetectFilePath = @"C:\posted.exe",
            }, default);
            Assert.IsType<RedirectToActionResult>(result);
        }

        await using (var db = await Db())
        {
            var posted = await db.PostProvisioningPackages.SingleAsync(x => x.Name == "PkgPosted");
            // The account, installer type and silent arguments are compared as one tuple, so a
            // failure shows all three values.
            Assert.Equal(("default", InstallerType.EXE, "/S"), (posted.AccountId, posted.InstallerType, posted.SilentArgs));
        }
    }

    [Fact]
    public async Task ProfilePagesShowTheProfilesAndTheirPostsReachTheirTables()
    {
        var package = Package("PkgSevenZip", "24.08");
        await using (var db = await Db())
        {
            db.PostProvisioningPackages.Add(package);
            var profile = new PostProvisioningProfile
            {
                Id = Guid.NewGuid(), AccountId = "default", Name = "ProfileFinanceDesk", IsEnabled = true, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
            };
            // The profile lists the one package at position 1, and both rows are saved together
            // with the profile.
            profile.ProfilePackages.Add(new PostProvisioningProfilePackage { Id = Guid.NewGuid(), PackageId = package.Id, SortOrder = 1, CreatedUtc = DateTime.UtcNow });
            db.PostProvisioningProfiles.Add(profile);
            await db.SaveChangesAsync();
        }

        var index = await ViewRendering.RenderAsync<PostProvisioningProfileController>(_factory.Services, "Index", c => c.Index(default));
        Assert.Contains("ProfileFinanceDesk", index);
        Assert.Contains("action=\"/PostProvisioningDeployment/DeployToWorkspace\"", index);

        var create = await ViewRendering.RenderAsync<PostProvisioningProfileController>(_factory.Services, "Create", c => c.Create(default));
        // Each package option's text is its name followed by its version.
        Assert.Contains($"<option value=\"{package.Id}\">PkgSevenZip 24.08</option>", create);
        Assert.Contains("name=\"SelectedPackageIds\"", create);

        Guid profileId;
        using (var scope = _factory.Services.CreateScope())
        {
            var result = await Controller<PostProvisioningProfileController>(scope).Create(
                new PostProvisioningProfileEditDto { Name = "ProfilePosted", IsEnabled = true, SelectedPackageIds = [package.Id] }, default);
            Assert.IsType<RedirectToActionResult>(result);
        }

        await using (var db = await Db())
        {
            var posted = await db.PostProvisioningProfiles.Include(x => x.ProfilePackages).SingleAsync(x => x.Name == "ProfilePosted");
            Assert.Equal(package.Id, Assert.Single(posted.ProfilePackages).PackageId);
            profileId = posted.Id;
        }

        // The deployment form's post records its run before it sends the commands.
        using (var scope = _factory.Services.CreateScope())
        {
            // The deploy action redirects to Index once the run is recorded.
            var result = await Controller<PostProvisioningDeploymentController>(scope).DeployToWorkspace(profileId, "mi-0123456789abcdef0", default);
            Assert.Equal("Index", Assert.IsType<RedirectToActionResult>(result).ActionName);
        }

        await using (var db = await Db())
        {
            // The run row links the profile to the managed instance the form targeted.
            Assert.True(await db.PostProvisioningDeploymentRuns.AnyAsync(x => x.ProfileId == profileId && x.TargetManagedInstanceId == "mi-0123456789abcdef0"));
        }
    }

    [Fact]
    public async Task DashboardAndDetailsShowTheProvisionedWorkspaces()
    {
        int id;
        await using (var db = await Db())
        {
            // Entra settings let the Graph client be built; a workspace with no computer name is not looked up in Intune.
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.test", NetBiosName = "CORP", Region = "eu-west-2",
                EntraTenantId = "00000000-0000-0000-0000-000000000001", EntraClientId = "00000000-0000-0000-0000-000000000002", EntraSecret = "secret",
            });
            var profile = new AutoProvision { GroupName = "GroupAutoSales", AccountId = "210987654321", Region = "eu-west-2", UpdateTime = DateTime.Now };
            db.AutoProvision.Add(profile);
            // Saving the profile first gives it a database Id, which the workspace row then
            // references through ApProfileId.
            await db.SaveChangesAsync();
            var workspace = new DirectoryWorkspace
            {
                WorkSpId = "ws-prov0001", Username = "jsmith", GivenName = "Jane", Surname = "Smith", Account = "210987654321", Region = "eu-west-2",
                State = "PENDING", ApProfileId = profile.Id, CreateDate = DateTime.Now.AddHours(-1),
            };
            db.DirectoryWorkspaces.Add(workspace);
            await db.SaveChangesAsync();
            // The workspace id is only known after the save, and Details needs it.
            id = workspace.DirectoryWorkspaceId;
        }

        var index = await ViewRendering.RenderAsync<ProvisioningDashboardController>(_factory.Services, "Index", c => c.Index(default));
        Assert.Contains("ws-prov0001", index);
        Assert.Contains("GroupAutoSales", index);
        Assert.Contains("Jane Smith", index);
        // A PENDING workspace that belongs to a provisioning profile is shown as "Awaiting
        // enrollment".
        Assert.Contains("Awaiting enrollment", index);

        var details = await ViewRendering.RenderAsync<ProvisioningDashboardController>(_factory.Services, "Details", c => c.Details(id, default));
        Assert.Contains("ws-prov0001", details);
        Assert.Contains("GroupAutoSales", details);
        // The details view renders without a layout.
        Assert.DoesNotContain("<html", details);
    }
}
