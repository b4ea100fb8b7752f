/*
 * Extension helpers for role permissions and role claims. One method collects every permission
 * constant declared in the nested classes of Permissions, for listing in role editors. The others
 * add or remove one claim of a given type on a role through RoleManager. Each add or remove first
 * loads the role's existing claims, so adding twice or removing an absent claim does nothing.
 */
using Models;
using Models.Authentication;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using Models.Dto;
using Microsoft.AspNetCore.Identity;

namespace WSM.Helpers;

public static class ClaimsHelper
{
    /// <summary>
    /// Uses reflection over each nested type of Permissions and reads every public static field.
    /// FlattenHierarchy also picks up static fields inherited from base types. Each non-null value
    /// is added under Type "Permission", and the nested type's name becomes its Group.
    /// </summary>
    public static void GetAllPermissions(this List<RoleClaimResponse> allPermissions)
    {
        var nestedTypes = typeof(Permissions).GetNestedTypes();
        foreach (var type in nestedTypes)
        {
            var fields = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            foreach (var fi in fields)
            {
                var propertyValue = fi.GetValue(null);
                if (propertyValue is not null)
                    allPermissions.Add(new RoleClaimResponse { Value = propertyValue.ToString(), Type = "Permission", Group = type.Name });
            }
        }
    }

    /// <summary>
    /// Reads only the public static fields of the given type and tags each result with roleId under
    /// Type "Permissions". Unlike the method above, it does not group results by nested type.
    /// </summary>
    public static void GetPermissionsOLD(this List<RoleClaimResponse> allPermissions, Type policy, string roleId)
    {
        var fields = policy.GetFields(BindingFlags.Static | BindingFlags.Public);

        foreach (FieldInfo fi in fields)
            allPermissions.Add(new RoleClaimResponse { RoleId = roleId, Value = fi.GetValue(null).ToString(), Type = "Permissions" });
    }

    /// <summary>
    /// The claim type string "Permission" must match the one used when checking authorization, or
    /// the added claim is never read.
    /// </summary>
    public static async Task AddPermissionClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (!allClaims.Any(a => a.Type == "Permission" && a.Value == permission))
            await roleManager.AddClaimAsync(role, new Claim("Permission", permission));
    }
    /// <summary>
    /// Here the permission parameter carries an account value, stored under claim type "Account".
    /// </summary>
    public static async Task AddAccountClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (!allClaims.Any(a => a.Type == "Account" && a.Value == permission))
            await roleManager.AddClaimAsync(role, new Claim("Account", permission));
    }

    public static async Task AddRegionClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (!allClaims.Any(a => a.Type == "Region" && a.Value == permission))
            await roleManager.AddClaimAsync(role, new Claim("Region", permission));
    }

    /// <summary>
    /// Only calls RemoveClaimAsync when a claim with the same type and value exists.
    /// </summary>
    public static async Task RemoveAccountClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (allClaims.Any(a => a.Type == "Account" && a.Value == permission))
            await roleManager.RemoveClaimAsync(role, new Claim("Account", permission));
    }

    public static async Task RemoveRegionClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (allClaims.Any(a => a.Type == "Region" && a.Value == permission))
            await roleManager.RemoveClaimAsync(role, new Claim("Region", permission));
    }

    /// <summary>
    /// Same check-then-add pattern as the other claim types, using claim type "Directory".
    /// </summary>
    public static async Task AddDirectoryClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (!allClaims.Any(a => a.Type == "Directory" && a.Value == permission))
            await roleManager.AddClaimAsync(role, new Claim("Directory", permission));
    }

    public static async Task RemoveDirectoryClaim(this RoleManager<WsmRole> roleManager, WsmRole role, string permission)
    {
        var allClaims = await roleManager.GetClaimsAsync(role);

        if (allClaims.Any(a => a.Type == "Directory" && a.Value == permission))
            await roleManager.RemoveClaimAsync(role, new Claim("Directory", permission));
    }

}
