
/*
 * Carries Active Directory groups and their role mappings for one view.
 */
namespace WSM.ViewModels.Role;

public class RoleAdGroupsViewModel
{
    public List<ActiveDirectoryGroup> AdGroups { get; set; }

    public List<ActiveDirectoryGroupRoleMapping> AdMappings { get; set; }
}
