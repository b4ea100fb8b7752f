/*
 * One role row, given by Guid id and name, with a Selected flag that marks whether the role is
 * chosen.
 */
using Microsoft.AspNetCore.Identity;
using Models;

namespace WSM.ViewModels
{
    public class ManageUserRolesViewModel
    {
        public Guid RoleId { get; set; }

        public string RoleName { get; set; }

        public bool Selected {  get; set; }
    }
}
