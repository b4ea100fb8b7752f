using System.Security.Claims;

namespace Models.Authentication;

/// <summary>
/// View model for one role's permission screen. Reference-type members have no initializers, so
/// each stays null until it is assigned.
/// </summary>
public class PermissionResponse
{
    public Guid RoleId { get; set; }
    public string RoleName { get; set; }

    // All role claims (flat list) for this role
    public List<RoleClaimResponse> RoleClaims { get; set; }

    // Current claims grouped by category/group
    public Dictionary<string, List<RoleClaimResponse>> GroupedRoleClaims { get; set; }

    public List<ActiveDirectoryGroup> AdGroups { get; set; }
    public List<ActiveDirectoryGroupRoleMapping> MappedGroups { get; set; }

    public IList<Claim> AllRoleClaims { get; set; }
    public string Account { get; set; }
    public string RegionName { get; set; }
    public string DirectoryId { get; set; }
    /// <summary>
    /// AdGroupId is a plain int, so when unset it reads as zero rather than null.
    /// </summary>
    public int AdGroupId { get; set; }
    public List<AWSAccount> Accounts { get; set; }
    public List<Region> Regions { get; set; }
    public List<Directory> Directories { get; set; }
}

public class RoleClaimResponse
{
    public int Id { get; set; }              // numeric PK (identity) for EF update/delete
    public string RoleId { get; set; }       // GUID string of the ApplicationRole
    public string Type { get; set; }         // permission type (e.g., "Permission", "Feature", "Screen")
    public string Value { get; set; }        // specific permission value
    public string Description { get; set; }  // human-readable description
    public string Group { get; set; }        // category/group
    public bool Selected { get; set; }       // for UI selection state
}
