/*
 * Lets a SuperAdmin view every user's Identity roles and replace a user's role set in one step.
 * Index builds one row per user with names, email and roles. The GET Manage builds one checkbox
 * entry per existing role, marked when the user holds it. The POST Manage treats the posted list
 * as the full desired set: it removes all current roles, then adds the selected ones.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Models;
using Services;
using System.Collections.Generic;
using System.Security;
using System.Security.Claims;
using System.Text.Encodings.Web;
using WSM.Filters;
using WSM.ViewModels;
using WSM.ViewModels.User;

namespace WSM.Controllers;

[Authorize(Roles = "SuperAdmin")]
public class UserRolesController : Controller
{
    private readonly UserManager<WsmUser> _userManager;
    private readonly RoleManager<WsmRole> _roleManager;

    public UserRolesController(UserManager<WsmUser> userManager, RoleManager<WsmRole> roleManager)
    {
        _roleManager = roleManager;
        _userManager = userManager;
    }

    public async Task<IActionResult> Index()
    {
        List<WsmUser> users = await _userManager.Users.ToListAsync();
        List<UserRolesViewModel>? userRolesViewModel = new();
        // Roles are fetched with one GetRolesAsync call per user, awaited in turn.
        foreach (WsmUser user in users)
        {
            UserRolesViewModel thisViewModel = new()
            {
                UserId = user.Id,
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Roles = await GetUserRoles(user)
            };
            userRolesViewModel.Add(thisViewModel);
        }
        return View(userRolesViewModel);
    }

    private async Task<List<string>> GetUserRoles(WsmUser user)
    {
        IList<string> userRoles = await _userManager.GetRolesAsync(user);
        // Copied into a List<string> to match the view model's Roles type.
        return new List<string>(userRoles);
    }

    public async Task<IActionResult> Manage(string userId)
    {
        // The id is kept in ViewBag for the view on both the found and not-found paths.
        ViewBag.userId = userId;
        WsmUser? user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            ViewBag.ErrorMessage = $"User with Id = {userId} cannot be found";
            return View("NotFound");
        }
        ViewBag.UserName = user.UserName;
        List<ManageUserRolesViewModel>? model = new();
        // Roles are loaded into memory first, so the IsInRoleAsync calls are not issued while the
        // roles query is still being read.
        foreach (WsmRole? role in _roleManager.Roles.ToList())
        {
            ManageUserRolesViewModel userRolesViewModel = new()
            {
                RoleId = role.Id,
                RoleName = role.Name
            };

            bool result = await _userManager.IsInRoleAsync(user, role.Name);
            if (result == true)
            {
                userRolesViewModel.Selected = true;
            }
            else
            {
                userRolesViewModel.Selected = false;
            }
            model.Add(userRolesViewModel);
        }
        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> Manage(List<ManageUserRolesViewModel> model, string userId)
    {
        WsmUser? user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            // A missing user gets the default view with no model.
            return View();
        }

        // For example, a user holding Admin and Basic who posts Basic and Moderator loses both
        // roles here, then gains Basic and Moderator below.
        IList<string> rolesToRemove = await _userManager.GetRolesAsync(user);
        IdentityResult identityResult = await _userManager.RemoveFromRolesAsync(user, rolesToRemove);
        if (!identityResult.Succeeded)
        {
            ModelState.AddModelError("", "Cannot remove user existing roles");
            return View(model);
        }

        // Names come from the posted model, so they must match existing role names for the add to
        // succeed; if it fails, the removal above has already taken effect.
        identityResult = await _userManager.AddToRolesAsync(user, model.Where(x => x.Selected).Select(y => y.RoleName));
        if (!identityResult.Succeeded)
        {
            ModelState.AddModelError("", "Cannot add selected roles to user");
            return View(model);
        }

        return RedirectToAction(nameof(Index));
    }
}
