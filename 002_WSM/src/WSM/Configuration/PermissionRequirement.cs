/*
 * Carries one permission name, or a pipe-separated list of them, for authorization checks.
 */
using Microsoft.AspNetCore.Authorization;

namespace WSM.Configuration;

internal class PermissionRequirement(string permission) : IAuthorizationRequirement
{
    public string Permission { get; private set; } = permission;
}
