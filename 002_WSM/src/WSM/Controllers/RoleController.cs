/*
 * Lets users who pass the navigation policy manage Identity roles and Active Directory group
 * mappings. Role creation and removal go through RoleManager, and each is logged under the current
 * user's name. The lists, group changes and GUID lookup go to UserRoleService. Each POST action
 * checks an anti-forgery token and then redirects back to its list page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Models;
using Services;
using WSM.ViewModels.Role;

namespace WSM.Controllers;

/// <summary>
/// The policy sits on the class, so it covers every action, including the read-only pages and the
/// GUID lookup.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Users")]
public class RoleController : Controller
{
    private readonly RoleManager<WsmRole> _roleManager;
    private readonly UserRoleService _userRoleService;
    private readonly ILoggingService _loggingService;

    public RoleController(RoleManager<WsmRole> roleManager, UserRoleService userRoleService, ILoggingService loggingService)
    {
        _roleManager = roleManager;
        _userRoleService = userRoleService;
        _loggingService = loggingService;
    }


    public async Task<IActionResult> Index()
    {
        // Both queries run one after the other, so the page waits for the role counts and then for
        // the group mappings.
        var model = new IndexViewModel
        {
            Roles = await _userRoleService.GetRoleWithCount(),
            AdMappings = await _userRoleService.GetRoleMappings()
        };

        return View(model);
    }

    public IActionResult Create()
    {
        var model = new CreateViewModel();
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateViewModel model)
    {
        await _roleManager.CreateAsync(model.Role);
        _loggingService.CreateLog("Create Role", $"The {model.Role} role has been added", null, null, User.Identity!.Name, file: "RoleController");
        return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Remove(string roleId)
    {
        var role = await _roleManager.FindByIdAsync(roleId);
        // Each claim on the role is removed one at a time before the role itself is deleted, so
        // none of its permission claims are left behind.
        var claims = await _roleManager.GetClaimsAsync(role!);
        foreach (var claim in claims)
        {
            var result = await _roleManager.RemoveClaimAsync(role!, claim);
        }

        await _roleManager.DeleteAsync(role!);
        // The name is read from the role object fetched earlier, which is still in memory after
        // the delete.
        _loggingService.CreateLog("Remove Role", $"The {role!.Name} role has been removed", null, null, User.Identity!.Name, file: "RoleController");
        return RedirectToAction("Index");
    }

    public async Task<IActionResult> AdGroups()
    {
        var model = new RoleAdGroupsViewModel
        {
            AdGroups = await _userRoleService.GetAdGroups(),
            AdMappings = await _userRoleService.GetRoleMappings()
        };
        return View(model);
    }

    public IActionResult CreateAdGroup()
    {
        var model = new CreateAdGroupViewModel();
        return View(model);
    }


    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateAdGroup(CreateAdGroupViewModel model)
    {
        await _userRoleService.AddAdGroup(model.ActiveDirectoryGroup);
        return RedirectToAction("AdGroups");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RemoveGroup(int id)
    {
        await _userRoleService.RemoveAdGroup(id);
        return RedirectToAction("AdGroups");
    }

    /// <summary>
    /// This returns a bare nullable Guid instead of a view, so MVC writes it straight to the
    /// response; by default a null result becomes an empty 204 response.
    /// </summary>
    public async Task<Guid?> GetGroupObjectGuid(string groupName)
    {
        var guid = await _userRoleService.GetGroupObjectGuid(groupName);
        return guid;
    }
}
