/*
 * Holds one WsmUser with its user id, a role id, an email-confirmed flag, two lists of role name
 * strings and ActiveDirectoryAssignedRole entries for a details view.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Models;

namespace WSM.ViewModels.User
{
    public class DetailsViewModel
    {
        public string UserId { get; set; }
        public string RoleId { get; set; }
        public bool EmailConfirmed { get; set; }
        public WsmUser User { get; set; }
        public List<string> UserRoles { get; set; }
        public List<string> Roles { get; set; }
        public List<ActiveDirectoryAssignedRole> AdAssignedRoles { get; set; }
    }
}
