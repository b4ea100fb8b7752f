/*
 * Handles the user-administration pages: listing and searching accounts with paging, showing one
 * account with its roles, adding and removing roles, confirming an email, deleting an account,
 * inviting a new user and mailing a password-reset link. Identity's UserManager and RoleManager do
 * the account and role work, and UserRoleService supplies the roles assigned through Active
 * Directory so they appear alongside. Actions that change data write a log entry and then redirect
 * to the details or index page, so the page is rebuilt by a fresh GET. Every action must pass the
 * class-level users policy and the configuration-check filter, and most also demand the security
 * policy or a role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Models;
using Services;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using WSM.Filters;
using WSM.ViewModels.User;
using X.PagedList.Extensions;

namespace WSM.Controllers;

/// <summary>
/// ASP.NET Core combines this attribute with any on an action, so an action tagged with the
/// security policy needs both policies to pass.
/// </summary>
[Authorize(Policy = "Permissions.Navigation.Users")]
[ServiceFilter(typeof(ConfigurationCheckFilter))]
public class UserController : Controller
{
    private readonly RoleManager<WsmRole> _roleManager;
    private readonly UserManager<WsmUser> _userManager;
    private readonly ICommunicationService _communicationService;
    private readonly IConfigurationService _configurationService;
    private readonly UserRoleService _userRoleService;
    private readonly IEmailSender _emailSender;
    private readonly ILoggingService _loggingService;

    public UserController(UserManager<WsmUser> userManager, RoleManager<WsmRole> roleManager,
        ICommunicationService communicationService, IServiceBundle serviceBundle,
        IEmailSender emailSender, UserRoleService userRoleService, ILoggingService loggingService)
    {
        _roleManager = roleManager;
        _userManager = userManager;
        _communicationService = communicationService;
        // Only the configuration service is kept from the bundle.
        _configurationService = serviceBundle.ConfigurationService;
        _userRoleService = userRoleService;
        _emailSender = emailSender;
        _loggingService = loggingService;
    }

    [Authorize(Policy = "Permissions.Navigation.Security")]
    public async Task<IActionResult> Index(int? page)
    {
        WsmUser? user = await _userManager.GetUserAsync(User);
        // The whole user table is read and sorted by email before paging, so paging happens in
        // memory over every account.
        IndexViewModel model = new()
        {
            Users = await _userManager.Users.OrderBy(x => x.Email).ToListAsync(),
            AdAssignedRoles = await _userRoleService.GetAdAssignedRoles()
        };

        // A missing page number means the first page; model.Pages is passed as ToPagedList's page
        // size, so with a size of 10 and page 3 the users in positions 21 to 30 are shown.
        int pageNumber = page ?? 1;
        int pages = model.Pages;
        // The count is taken before paging, so it is the total number of users, not the number on
        // the current page.
        model.UserCount = model.Users.Count();
        model.Users = model.Users.ToPagedList(pageNumber, pages);

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "Permissions.Navigation.Security")]
    public async Task<IActionResult> Index(IndexViewModel model, int? page)
    {
        WsmUser? user = await _userManager.GetUserAsync(User);

        // An empty or null search returns everyone; otherwise only users whose email contains the
        // search text are kept.
        if (string.IsNullOrEmpty(model.SearchUser))
        {
            model.Users = await _userManager.Users.OrderBy(x => x.Email).ToListAsync();
        }
        else
        {
            model.Users = await _userManager.Users.Where(u => u.Email.Contains(model.SearchUser)).OrderBy(x => x.Email).ToListAsync();
        }
        model.AdAssignedRoles = await _userRoleService.GetAdAssignedRoles();
        int pageNumber = page ?? 1;
        int pages = model.Pages;
        // Paging runs over the filtered list, so a search matching 5 users, viewed with page 2 and
        // a size of 10, gives an empty page.
        model.Users = model.Users.ToPagedList(pageNumber, pages);

        return View(model);
    }

    [Authorize(Policy = "Permissions.Navigation.Security")]
    public async Task<IActionResult> Details(string id)
    {
        WsmUser? user = await _userManager.GetUserAsync(User);
        WsmUser viewUser = await _userManager.FindByIdAsync(id);
        IList<string> userRoles = await _userManager.GetRolesAsync(viewUser);
        List<ActiveDirectoryAssignedRole> adAssignedRoles = await _userRoleService.GetAdAssignedRoles(viewUser.Id);

        // Roles holds every role name in alphabetical order, and UserRoles holds the ones this
        // user already has, so the view can show both.
        DetailsViewModel model = new()
        {
            UserId = id,
            User = viewUser,
            Roles = _roleManager.Roles.Select(x => x.Name!).OrderBy(x => x).ToList(),
            UserRoles = userRoles.ToList(),
            EmailConfirmed = viewUser.EmailConfirmed,
            AdAssignedRoles = adAssignedRoles
        };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "Permissions.Navigation.Security")]
    public async Task<IActionResult> AddRoleToUser(string userId, string roleId)
    {
        WsmUser? user = await _userManager.FindByIdAsync(userId);
        // roleId carries a role name: it is looked up by name here and passed to AddToRoleAsync,
        // which takes a name.
        WsmRole? role = await _roleManager.FindByNameAsync(roleId);

        // The role is added only when the user was found.
        if (user != null)
        {
            await _userManager.AddToRoleAsync(user, roleId);
        }
        _loggingService.CreateLog("Add Role To User", $"The {role.Name} role has been added to {user.Email}", null, null, User.Identity.Name, LoggingSeverity.Information, nameof(UserController), nameof(AddRoleToUser), LogSource.Application);
        // Redirecting to Details reloads the user's role lists after the change.
        return RedirectToAction(nameof(Details), new { id = userId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "Permissions.Navigation.Security")]
    public async Task<IActionResult> RemoveRoleFromUser(string userId, string roleId)
    {
        WsmUser? user = await _userManager.FindByIdAsync(userId);
        WsmRole? role = await _roleManager.FindByNameAsync(roleId);
        if (user != null)
        {
            await _userManager.RemoveFromRoleAsync(user, roleId);
        }
        _loggingService.CreateLog("Remove Role From User", $"The {role.Name} role has been removed from {user.Email}", null, null, User.Identity.Name, LoggingSeverity.Information, nameof(UserController), nameof(RemoveRoleFromUser), LogSource.Application);
        return RedirectToAction(nameof(Details), new { id = userId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Roles = "SuperAdmin")]
    public async Task<IActionResult> ConfirmUserEmail(string userId)
    {
        WsmUser? user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            // TempData keeps the message through the redirect so the details page can show it.
            TempData["Status"] = $"Error: User Not Found with ID '{userId}'";
            return RedirectToAction("Details", "User", new { id = userId });
        }

        if (user.EmailConfirmed)
        {
            TempData["Status"] = "Error: User Email Already Confirmed";
            return RedirectToAction("Details", "User", new { id = userId });
        }

        // A confirmation token is generated and spent at once, which marks the email confirmed
        // without any mail being sent to the user.
        string token = await _userManager.GenerateEmailConfirmationTokenAsync(user);
        IdentityResult result = await _userManager.ConfirmEmailAsync(user, token);

        return RedirectToAction("Details", "User", new { id = userId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "Permissions.Navigation.Security")]
    public async Task<IActionResult> RemoveUser(string id)
    {
        WsmUser? user = await _userManager.FindByIdAsync(id);
        // After the deletion and the log entry, control returns to the user list.
        await _userManager.DeleteAsync(user);
        _loggingService.CreateLog("Remove User", $"User {user.Email} has been removed", null, null, User.Identity.Name, LoggingSeverity.Information, nameof(UserController), nameof(RemoveUser), LogSource.Application);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task InviteUser(string emailAddress)
    {
        PortalConfiguration config = await _configurationService.GetConfiguration();
        // Passing the request scheme makes Url.Page build an absolute link, which a mail client
        // needs.
        string link = Url.Page("/Account/Register", null, new { area = "Identity" }, Request.Scheme);
        string emailContent = "<p>You have been invited to register for WorkSpaces Manager, please click <a href=\"" + link + "\">this link</a>.</p>";
        // The log entry is written before the mail is sent.
        _loggingService.CreateLog("Invite User", $"User {emailAddress} has been invited to sign up", null, null, User.Identity.Name, LoggingSeverity.Information, nameof(UserController), nameof(InviteUser), LogSource.Application);
        await _communicationService.SendSimpleCommunication(emailContent, "WorkSpaces Manager Invitation", config.FromEmail, emailAddress);
    }

    public async Task<IActionResult> ResetUserPassword(Guid id)
    {
        WsmUser? user = await _userManager.FindByIdAsync(id.ToString());
        // Unknown users and users whose email is not confirmed are sent back to the list, and no
        // mail goes out.
        if (user == null || !(await _userManager.IsEmailConfirmedAsync(user)))
        {
            return RedirectToAction("Index", "User");
        }

        string code = await _userManager.GeneratePasswordResetTokenAsync(user);
        // The token is Base64Url-encoded so it can travel as a query-string value without
        // characters that would need escaping.
        code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
        string? callbackUrl = Url.Page(
            "/Account/ResetPassword",
            null,
            new { area = "Identity", code },
            Request.Scheme);

        // The callback URL is HTML-encoded because it is placed inside an href attribute.
        await _emailSender.SendEmailAsync(user.Email, "Reset Password",
            $"Please reset your password by <a href='{HtmlEncoder.Default.Encode(callbackUrl)}'>clicking here</a>.");

        // The view gets the user's Guid as its model.
        return View(id);
    }
}
