/*
 * Turns any policy name that begins with "Permission" into a policy holding one
 * PermissionRequirement, so permission policies need not be registered ahead of time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;


namespace WSM.Configuration;


internal class PermissionPolicyProvider : IAuthorizationPolicyProvider
{
    // Default policy for normal users
    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() =>
        Task.FromResult(new AuthorizationPolicyBuilder(IdentityConstants.ApplicationScheme)
                            .RequireAuthenticatedUser()
                            .Build());

    /// <summary>
    /// Returning null means endpoints without their own authorization metadata get no fallback
    /// policy.
    /// </summary>
    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync() =>
        Task.FromResult<AuthorizationPolicy?>(null);

    /// <summary>
    /// The prefix check ignores case, and the whole name, pipes included, becomes the requirement's
    /// permission; any other name yields null.
    /// </summary>
    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // custom policy
        if (policyName.StartsWith("Permission", StringComparison.OrdinalIgnoreCase))
        {
            // Create policy for that permission
            var policy = new AuthorizationPolicyBuilder();
            policy.AddRequirements(new PermissionRequirement(policyName));

            
            return Task.FromResult<AuthorizationPolicy?>(policy.Build());
        }

        return Task.FromResult<AuthorizationPolicy?>(null);
    }
}
