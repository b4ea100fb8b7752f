/*
 * Signs a user in by one of two paths, chosen by whether the username contains "@". Such names go
 * straight to ASP.NET Core Identity password sign-in. Other names are checked by the directory
 * authentication service; on success the matching local account is found, or created if absent,
 * and then signed in.
 */
using Microsoft.AspNetCore.Identity;
using Models;
using Models.Authentication;

namespace Services;

public class UnifiedLoginService : IUnifiedLoginService
{
    private readonly SignInManager<WsmUser> _signInManager;
    private readonly UserManager<WsmUser> _userManager;
    private readonly IAdAuthService _adAuthService;
    private readonly UserRoleService _userRoleService;

    public UnifiedLoginService(
        SignInManager<WsmUser> signInManager,
        UserManager<WsmUser> userManager,
        UserRoleService userRoleService, 
        IAdAuthService adAuthService)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _adAuthService = adAuthService;
        _userRoleService = userRoleService;
    }

    public async Task<SignInResult> SignInAsync(string username, string password)
    {
        // UPN login path: skip AD, go straight to app identity
        if (username.Contains("@"))
        {
            // Failed attempts here count toward Identity lockout, and the persistent cookie
            // outlives the browser session.
            return await _signInManager.PasswordSignInAsync(username, password, isPersistent: true, lockoutOnFailure: true);
        }

        // SAM login path: validate against AD, then ensure local app account exists
        var adUser = await _adAuthService.AuthenticateAsync(username, password);
        // A null result means the directory rejected the credentials, so the method falls through
        // to Failed.
        if (adUser != null)
        {
            var appUser = await _userManager.FindByNameAsync(adUser.UserName);
            if (appUser == null)
            {
                appUser = new WsmUser
                {
                    UserName = adUser.UserName,
                    FirstName = adUser.FirstName,
                    LastName = adUser.LastName,
                    Email = adUser.Email
                };
                // The account is created without a password, so this path relies on the directory
                // check alone.
                var createResult = await _userManager.CreateAsync(appUser);
                if (!createResult.Succeeded)
                {
                    return SignInResult.Failed;
                }
            }

            // This overload performs no password or lockout check.
            await _signInManager.SignInAsync(appUser, isPersistent: true);
            return SignInResult.Success;
        }

        return SignInResult.Failed;
    }
}
