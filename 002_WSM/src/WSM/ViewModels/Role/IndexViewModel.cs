
/*
 * Carries roles with counts and Active Directory group-to-role mappings for the index.
 */
namespace WSM.ViewModels.Role;

public class IndexViewModel
{
    public List<RoleWithCount> Roles { get; set; }

    public List<ActiveDirectoryGroupRoleMapping> AdMappings { get; set; }
}
