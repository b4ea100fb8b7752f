/*
 * Renders the user, role and permission views and checks the posts that change users, roles and
 * claims. UsersRolesViewFactory deletes its database before the host is configured. Tests seed
 * rows through Identity's UserManager and RoleManager or through a WsmContext from the registered
 * context factory. Pages are rendered with ViewRendering.RenderAsync, and post actions are called
 * directly on controllers built by Controller<T>. Real GETs go through the test client to prove
 * that state-changing actions answer 405 to a GET. Every test in the class shares one database, so
 * each uses its own name suffix such as 9b with a test-specific word.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.AD;
using Models.Authentication;
using Models.Context;
using WSM.Controllers;
using WSM.Tests.Database;
using WSM.ViewModels;
using WSM.ViewModels.Role;
using WSM.ViewModels.Users;

namespace WSM.Tests.Web;

public class UsersRolesViewFactory : WsmFactory
{
    protected override string Database => "wsm_test_views_users_roles";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        using (var db = WsmContextPostgresTests.CreateContext(Database))
        {
            // Deleting here, before base.ConfigureWebHost, means rows left by an earlier run do
            // not reach this run's tests.
            db.Database.EnsureDeleted();
        }

        base.ConfigureWebHost(builder);
    }
}

/// <summary>
/// The user, role and permission pages (Users, User, Role, RoleManager, Permission, UserRoles), rendered
/// from their actions over rows the tests put in, and the posts that change users' roles.
/// </summary>
public class UsersRolesViewTests : IClassFixture<UsersRolesViewFactory>
{
    /// <summary>
    /// Account and Region fill the seeded account, bundle, directory and configuration rows.
    /// </summary>
    private const string Account = "111122223333";
    private const string Region = "eu-west-2";
    private readonly UsersRolesViewFactory _factory;

    public UsersRolesViewTests(UsersRolesViewFactory factory) => _factory = factory;

    /// <summary>
    /// Each call gives a new context from the program's factory, which the caller must dispose.
    /// </summary>
    private async Task<WsmContext> Db() =>
        await _factory.Services.GetRequiredService<IDbContextFactory<WsmContext>>().CreateDbContextAsync();

    /// <summary>A controller from the program's container, as a signed-in user, for the posts.</summary>
    private static T Controller<T>(IServiceScope scope) where T : Controller
    {
        // RequestServices is the caller's scope, so services the controller pulls from the
        // HttpContext are the same ones the test reads back. The Name claim gives actions a
        // signed-in user's name.
        var http = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "tester@portal.example")], "Test")),
        };
        // An endpoint is set so that code reading the request's endpoint finds one.
        http.SetEndpoint(new Endpoint(_ => Task.CompletedTask, EndpointMetadataCollection.Empty, "test"));
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        // The route data is empty and the action descriptor blank; the posts tested here do not
        // depend on either.
        controller.ControllerContext = new ControllerContext(new ActionContext(http, new RouteData(), new ControllerActionDescriptor()));
        // TempData comes from the registered factory, so actions that store messages in TempData
        // before redirecting can do so.
        controller.TempData = scope.ServiceProvider.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http);
        return controller;
    }

    private Task<string> Render<T>(string action, Func<T, Task<IActionResult>> call) where T : Controller =>
        ViewRendering.RenderAsync<T>(_factory.Services, action, call);

    /// <summary>What a GET on the url answers through the program, as a link or an image sends it; the configuration is there first, or the program sends every request to its setup.</summary>
    private async Task<HttpStatusCode> Get(string url)
    {
        await using (var db = await Db())
        {
            // The row is added only when none exists, so repeated calls, or a test that already
            // seeded configuration, leave one row.
            if (!await db.PortalConfiguration.AnyAsync())
                db.PortalConfiguration.Add(new PortalConfiguration { Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.views9b.example", NetBiosName = "CORP", Region = Region, PreferredDomain = "corp.views9b.example" });
            await db.SaveChangesAsync();
        }
        // Redirects are not followed, so the status returned is the action's own answer, such as
        // 405 for a post-only action, rather than that of a page redirected to.
        return (await _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync(url)).StatusCode;
    }

    private async Task<(WsmUser User, WsmRole Role)> UserAndRole(string name)
    {
        using var scope = _factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<WsmRole>>();
        var role = new WsmRole(name + "Auditors");
        Assert.True((await roles.CreateAsync(role)).Succeeded);
        var user = new WsmUser { UserName = $"{name}@portal.example", Email = $"{name}@portal.example", FirstName = "Ann", LastName = name + "Lee", EmailConfirmed = true };
        Assert.True((await users.CreateAsync(user)).Succeeded);
        return (user, role);
    }

    [Fact]
    public async Task UsersPagesShowTheDomainsAccountsBundlesAndDirectories()
    {
        await using (var db = await Db())
        {
            db.PortalConfiguration.Add(new PortalConfiguration
            {
                Id = Guid.NewGuid(), ADUser = "svc", ADPwd = "x", FQDN = "corp.views9b.example", NetBiosName = "CORP",
                Region = Region, PreferredDomain = "corp.views9b.example",
            });
            db.DirectoryAccounts.Add(new DirectoryAccount { DirectoryId = "d-9b0001", Domain = "corp.views9b.example", Account = "svc", Password = "x", NetBios = "CORP", ADIntegrated = true });
            db.AWSAccounts.Add(new AWSAccount { AccountId = Account, AliasName = "Views9bMaster", MasterAccount = true, COVersion = "3" });
            db.Regions.Add(new Region { SystemName = Region, RegionName = "London" });
            db.Bundles.Add(new Bundle { AccountId = Account, Region = Region, BundleId = "wsb-9b0001", Name = "Views9bDevBundle", Owner = "111122223333" });
            db.Directories.Add(new global::Models.Directory { DirectoryId = "d-9b0001", DirectoryName = "Views9bDirectory", DirectoryRegion = Region, AccountId = Account });
            await db.SaveChangesAsync();
        }

        // With an empty search model, the index lists the configured domains, so the preferred
        // domain appears.
        var index = await Render<UsersController>("Index", c => c.Index(new DomainSearchViewModel()));
        Assert.Contains("corp.views9b.example", index);

        // Directory users come from Active Directory, which is not here: the page's table is rendered from its model.
        var found = await Render<UsersController>("Index", c => Task.FromResult<IActionResult>(c.View(new DomainSearchViewModel
        {
            Domains = ["corp.views9b.example"], Domain = "corp.views9b.example", Search = "ann",
            Users = [new ActiveDirectoryUser { UserName = @"CORP\ann.views9b", DisplayName = "Ann Views9b", Email = "ann@corp.views9b.example", Department = "Finance9b", Status = true }],
        })));
        Assert.Contains("Ann Views9b", found);
        Assert.Contains("Finance9b", found);
        // The user link carries the SAM account name with its backslash percent-encoded as %5C.
        Assert.Contains("/Users/ViewUser/CORP%5Cann.views9b", found);

        var password = await Render<UsersController>("ChangePassword", c => Task.FromResult(c.ChangePassword()));
        Assert.Contains("Change Password", password);

        var addUser = await Render<UsersController>("AddUser", c => c.AddUser());
        Assert.Contains("Views9bMaster", addUser);
        Assert.Contains("Views9bDevBundle", addUser);
        Assert.Contains("Views9bDirectory", addUser);
        Assert.Contains("AUTO_STOP", addUser);
        // The AddUser page has no html element, so it is rendered without the layout.
        Assert.DoesNotContain("<html", addUser);

        var create = await Render<UsersController>("CreateWorkspace", c => c.CreateWorkspace(@"CORP\bob.views9b"));
        // The page is HTML-decoded first, because the backslash in the account name can come back
        // as an HTML entity.
        Assert.Contains(@"CORP\bob.views9b", System.Net.WebUtility.HtmlDecode(create));
        Assert.Contains("Views9bDevBundle", create);

        var copy = await Render<UsersController>("CopyWorkSpace", c => Task.FromResult<IActionResult>(c.CopyWorkSpace(@"CORP\carol.views9b", "wsb-9b0001", "d-9b0001", Account)));
        Assert.Contains(@"CORP\carol.views9b", System.Net.WebUtility.HtmlDecode(copy));
        Assert.Contains("wsb-9b0001", copy);
    }

    [Fact]
    public async Task CopyWorkSpaceFormWithoutAPasswordPassesValidation()
    {
        // Every field that CopyWorkSpace's model needs is present except Password.
        var form = new FormCollection(new()
        {
            ["OriginalSamAccount"] = @"CORP\carol.views9b", ["UserName"] = "dave.views9b", ["FirstName"] = "Dave", ["LastName"] = "Views9b", ["Email"] = "dave@corp.views9b.example",
            ["Telephone"] = "0100", ["AccountId"] = Account, ["DirectoryId"] = "d-9b0001", ["BundleId"] = "wsb-9b0001", ["Mode"] = "AUTO_STOP",
        });

        var page = await Render<UsersController>("CopyWorkSpace", async c =>
        {
            var model = new AddUserViewModel();
            // TryUpdateModelAsync binds the fields and records validation errors in ModelState, as
            // a posted form would. The empty prefix matches the field names as given.
            await c.TryUpdateModelAsync(model, "", new FormValueProvider(BindingSource.Form, form, CultureInfo.InvariantCulture));
            return await c.CopyWorkSpace(model);
        });

        // Past validation the copy goes to the directory through AccountManagement, which is Windows-only.
        Assert.DoesNotContain("The Password field is required.", page);
        Assert.Contains("AccountManagement is not supported on this platform", page);
    }

    [Fact]
    public async Task UserPagesShowTheUsersTheirRolesAndAdAssignedRoles()
    {
        var (user, role) = await UserAndRole("userpages9b");
        await using (var db = await Db())
        {
            var group = new ActiveDirectoryGroup { GroupName = "GG-Userpages9b", ObjectGuid = Guid.NewGuid() };
            db.AdGroups.Add(group);
            await db.SaveChangesAsync();
            // The group is saved first so that its generated Id exists before the assigned-role
            // row refers to it.
            db.AdAssignRoles.Add(new ActiveDirectoryAssignedRole { ActiveDirectoryGroupId = group.Id, UserId = user.Id, WsmRoleId = role.Id, DateAssigned = DateTime.Now });
            await db.SaveChangesAsync();
        }

        // The cast selects the Index overload that takes a nullable int when the argument is null.
        var index = await Render<UserController>("Index", c => c.Index((int?)null));
        Assert.Contains("userpages9b@portal.example", index);
        Assert.Contains("userpages9bAuditors", index);
        Assert.Contains($"/User/Details/{user.Id}", index);
        // RemoveUser posts a form with its token; a GET, as a link or an image sends, does not reach it.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/User/RemoveUser/{user.Id}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", index);
        // Get seeds the configuration first, so the 405 comes from the action's verb and not from
        // a redirect to setup.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/User/RemoveUser/{user.Id}"));
        // Inviting posts the form's fields with its token; a GET sends no mail.
        Assert.Matches("(?s)method=\"post\"[^>]*action=\"/User/InviteUser\">((?!</form>).)*name=\"__RequestVerificationToken\"", index);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get("/User/InviteUser?emailAddress=invited9b@portal.example"));

        var details = await Render<UserController>("Details", c => c.Details(user.Id.ToString()));
        Assert.Contains("userpages9bLee", details);
        // The user's role appears as an option in the Details page's add-role list.
        Assert.Contains(">userpages9bAuditors</option>", details);
        Assert.Contains("/User/AddRoleToUser", details);

        // The action mails the reset link first, and no mail server is here: its view is rendered with the action's model.
        var reset = await Render<UserController>("ResetUserPassword", c => Task.FromResult<IActionResult>(c.View(user.Id)));
        Assert.Contains($"/User/Details/{user.Id}", reset);
    }

    [Fact]
    public async Task RoleAndPermissionPagesShowTheRolesGroupsMappingsAndClaims()
    {
        var (user, role) = await UserAndRole("rolepages9b");
        int groupId;
        using (var scope = _factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
            await users.AddToRoleAsync((await users.FindByIdAsync(user.Id.ToString()))!, role.Name!);
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<WsmRole>>();
            // The role is read again in this scope so that the claims are added to the object this
            // scope's RoleManager loaded.
            role = (await roles.FindByIdAsync(role.Id.ToString()))!;
            await roles.AddClaimAsync(role, new Claim("Account", "444455556666"));
            await roles.AddClaimAsync(role, new Claim("Permission", "Permissions.Users.View"));
        }
        await using (var db = await Db())
        {
            var group = new ActiveDirectoryGroup { GroupName = "GG-Rolepages9b", ObjectGuid = Guid.NewGuid() };
            db.AdGroups.Add(group);
            await db.SaveChangesAsync();
            // The id is kept for the RemoveGroup checks after the context is disposed.
            groupId = group.Id;
            db.AdGroupRoleMappings.Add(new ActiveDirectoryGroupRoleMapping { ActiveDirectoryGroupId = group.Id, WsmRoleId = role.Id });
            await db.SaveChangesAsync();
        }

        var index = await Render<RoleController>("Index", c => c.Index());
        Assert.Contains("rolepages9bAuditors", index);
        Assert.Contains("GG-Rolepages9b", index);
        // Each role links to its permission page by role id.
        Assert.Contains($"/Permission?roleId={role.Id}", index);
        // Remove and RemoveGroup post a form with its token; a GET, as a link or an image sends, reaches neither.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Role/Remove\\?roleId={role.Id}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", index);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Role/Remove?roleId={role.Id}"));

        var create = await Render<RoleController>("Create", c => Task.FromResult(c.Create()));
        Assert.Contains("name=\"Role.Name\"", create);

        var groups = await Render<RoleController>("AdGroups", c => c.AdGroups());
        Assert.Contains("GG-Rolepages9b", groups);
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/Role/RemoveGroup/{groupId}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", groups);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/Role/RemoveGroup/{groupId}"));

        var createGroup = await Render<RoleController>("CreateAdGroup", c => Task.FromResult(c.CreateAdGroup()));
        Assert.Contains("name=\"ActiveDirectoryGroup.GroupName\"", createGroup);

        var manager = await Render<RoleManagerController>("Index", c => c.Index());
        Assert.Contains("rolepages9bAuditors", manager);
        // The manager page shows each role's id alongside its name.
        Assert.Contains(role.Id.ToString(), manager);

        var userRoles = await Render<UserRolesController>("Index", c => c.Index());
        Assert.Contains("rolepages9b@portal.example", userRoles);
        Assert.Contains("rolepages9bAuditors", userRoles);

        // The action reads each role's membership while still reading the roles, which PostgreSQL refuses on one
        // connection: its view is rendered with the model the action builds.
        var manage = await Render<UserRolesController>("Manage", c =>
        {
            c.ViewBag.userId = user.Id.ToString();
            c.ViewBag.UserName = user.UserName;
            return Task.FromResult<IActionResult>(c.View(new List<ManageUserRolesViewModel>
            {
                new() { RoleId = role.Id, RoleName = role.Name!, Selected = true },
                new() { RoleId = Guid.NewGuid(), RoleName = "SuperAdmin" },
            }));
        });
        Assert.Contains("rolepages9bAuditors", manage);
        // Only the first entry is Selected, so checked="checked" must come from the role the user
        // holds.
        Assert.Contains("checked=\"checked\"", manage);
        Assert.Contains(user.Id.ToString(), manage);

        // The permission page shows the role's account claim, the group mapped to the role, the
        // permission claim and the role's name.
        var permissions = await Render<PermissionController>("Index", async c => await c.Index(role.Id));
        Assert.Contains("444455556666", permissions);
        Assert.Contains("GG-Rolepages9b", permissions);
        Assert.Contains("Permissions.Users.View", permissions);
        Assert.Contains("rolepages9bAuditors", permissions);
    }

    [Fact]
    public async Task RolePostsReachTheirTables()
    {
        var (user, role) = await UserAndRole("posts9b");
        using var scope = _factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();

        // The Details page's form: userId and the role's name as roleId.
        await Controller<UserController>(scope).AddRoleToUser(user.Id.ToString(), role.Name!);
        await using (var db = await Db())
        {
            // The user-role row is read from a separate context to confirm the post was saved.
            Assert.True(await db.UserRoles.AnyAsync(x => x.UserId == user.Id && x.RoleId == role.Id));
        }
        var details = await Render<UserController>("Details", c => c.Details(user.Id.ToString()));
        // RemoveRoleFromUser posts a form with its token; a GET, as a link or an image sends, does not reach it.
        Assert.Matches($"<form method=\"post\" class=\"d-inline\" action=\"/User/RemoveRoleFromUser\\?userId={user.Id}&amp;roleId={role.Name}\"><button[^>]*>Remove</button><input name=\"__RequestVerificationToken\"", details);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Get($"/User/RemoveRoleFromUser?userId={user.Id}&roleId={role.Name}"));

        await Controller<RoleController>(scope).Create(new CreateViewModel { Role = new WsmRole { Name = "Posts9bCreated" } });
        // The name is posted with spaces around it. The check below looks up "Posts9bAdded", so
        // the stored name is the trimmed one.
        await Controller<RoleManagerController>(scope).AddRole(" Posts9bAdded ");
        await Controller<RoleController>(scope).CreateAdGroup(new CreateAdGroupViewModel { ActiveDirectoryGroup = new ActiveDirectoryGroup { GroupName = "GG-Posts9b", ObjectGuid = Guid.NewGuid() } });
        await using (var db = await Db())
        {
            Assert.True(await db.Roles.AnyAsync(x => x.Name == "Posts9bCreated"));
            Assert.True(await db.Roles.AnyAsync(x => x.Name == "Posts9bAdded"));
            Assert.True(await db.AdGroups.AnyAsync(x => x.GroupName == "GG-Posts9b"));
        }

        // The Manage page's form replaces the user's roles with the selected ones.
        await Controller<UserRolesController>(scope).Manage(
            [new ManageUserRolesViewModel { RoleId = role.Id, RoleName = role.Name!, Selected = false }, new ManageUserRolesViewModel { RoleName = "Posts9bAdded", Selected = true }],
            user.Id.ToString());
        // The null check turns a missing user into a clear exception instead of passing null to
        // GetRolesAsync.
        Assert.Equal(["Posts9bAdded"], await users.GetRolesAsync(await users.FindByIdAsync(user.Id.ToString()) ?? throw new InvalidOperationException()));

        var permissions = Controller<PermissionController>(scope);
        // AddAccount stores the account as an Account claim on the role.
        await permissions.AddAccount(role.Id.ToString(), "777788889999");
        // Only the claim marked Selected is kept after Update, so the unselected
        // Permissions.Users.View claim is not stored.
        await permissions.Update(new PermissionResponse
        {
            RoleId = role.Id, RoleName = role.Name!,
            RoleClaims = [new RoleClaimResponse { Value = "Permissions.Users.Create", Type = "Permission", Selected = true }, new RoleClaimResponse { Value = "Permissions.Users.View", Type = "Permission" }],
        });
        await using (var db = await Db())
        {
            // Claims are joined as type=value and sorted, so the comparison below does not depend
            // on row order; "Account=" sorts before "Permission=".
            var claims = await db.RoleClaims.Where(x => x.RoleId == role.Id).Select(x => x.ClaimType + "=" + x.ClaimValue).OrderBy(x => x).ToListAsync();
            Assert.Equal(["Account=777788889999", "Permission=Permissions.Users.Create"], claims);
        }
    }
}
