/*
 * Decides whether an authenticated user meets a PermissionRequirement. Super-admin roles bypass
 * the check; everyone else must hold a permission claim matching one of the requirement's
 * pipe-separated permissions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Models;

namespace WSM.Configuration;

internal class PermissionAuthorizationHandler(RoleManager<WsmRole> roleManager, UserManager<WsmUser> userManager) : AuthorizationHandler<PermissionRequirement>
{
    private readonly RoleManager<WsmRole> _roleManager = roleManager;
    private readonly UserManager<WsmUser> _userManager = userManager;

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        // Anonymous users get no decision here, so the requirement stays unmet.
        if (context.User is null || context.User.Identity is not { IsAuthenticated: true })
            return;

        // && binds tighter than ||, so SuperAdmin passes every permission, while SuperUser passes
        // only this exact, case-sensitive permission name.
        if (context.User.IsInRole(nameof(Roles.SuperAdmin)) ||
            (context.User.IsInRole(nameof(Roles.SuperUser))) && requirement.Permission == "Permissions.AppStream.EndProcess")
        {
            context.Succeed(requirement);
            return;
        }

        // e.g. requirement.Permission: "Permissions.OnboardingRequests.Approve|Permissions.OnboardingRequests.Reject"
        var requiredPermissions = requirement.Permission
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // One matching claim is enough. Names compare case-insensitively, but type and issuer must
        // match exactly. A miss leaves the requirement unmet without calling Fail.
        var hasPerm = context.User.Claims.Any(x =>
            x.Type == "Permission"
            && x.Issuer == "LOCAL AUTHORITY"
            && requiredPermissions.Contains(x.Value, StringComparer.OrdinalIgnoreCase));

        if (hasPerm) context.Succeed(requirement);
    }
}
