/*
 * Builds the sign-in principal for a WsmUser. On top of the base identity, it adds a display-name
 * claim, one Role claim per assigned role, and one Permission claim for each claim value stored on
 * those roles, except the SuperAdmin role. The hub's role, permission and scope checks read these
 * claims.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Models;

namespace WSM.Middleware;

public class AdditionalUserClaimsPrincipalFactory : UserClaimsPrincipalFactory<WsmUser>
{
    private readonly UserManager<WsmUser> _userManager;
    private readonly RoleManager<WsmRole> _roleManager;

    public AdditionalUserClaimsPrincipalFactory(
        UserManager<WsmUser> userManager,
        RoleManager<WsmRole> roleManager,
        IOptions<IdentityOptions> optionsAccessor)
        : base(userManager, optionsAccessor)
    {
        _roleManager = roleManager;
        _userManager = userManager;
    }

    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(WsmUser user)
    {
        // The single-type-parameter base factory does not add role claims, so roles are added in
        // the loop below.
        var identity = await base.GenerateClaimsAsync(user);
        var roles = await _userManager.GetRolesAsync(user);

        identity.AddClaim(new Claim("Name", user.FirstName + " " + user.LastName));
        var permissionClaims = new List<string>();
        foreach (var role in roles)
        {
            identity.AddClaim(new Claim(ClaimTypes.Role, role));
            // SuperAdmin contributes no Permission claims and is recognised by its role claim
            // alone.
            if (role != "SuperAdmin")
            {
                var roleEntity = await _roleManager.FindByNameAsync(role);
                var claims = await _roleManager.GetClaimsAsync(roleEntity);
                foreach (var claim in claims)
                {
                    // Removes duplicates across roles: two roles both carrying value X add one
                    // Permission claim. These claims get the default "LOCAL AUTHORITY" issuer,
                    // which ProcessCommandAccess requires.
                    if(!permissionClaims.Any(x => x == claim.Value))
                    {
                        identity.AddClaim(new Claim("Permission", claim.Value)); 
                    }
                    permissionClaims.Add(claim.Value);
                }
            }
        }
        return identity;
    }
}
