namespace WSM;

/// <summary>
/// The claim types the portal issues to its roles and users (ClaimsHelper,
/// AdditionalUserClaimsPrincipalFactory, PermissionAuthorizationHandler).
/// </summary>
public static class Claims
{
    /// <summary>A permission policy name from Permissions, e.g. "Permissions.Navigation.Workspaces".</summary>
    public const string Permission = "Permission";

    public const string Account = "Account";

    public const string Region = "Region";

    public const string Directory = "Directory";
}
