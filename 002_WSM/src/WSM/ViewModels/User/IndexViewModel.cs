/*
 * Backs a user list with the users shown, ActiveDirectoryAssignedRole entries, a search term and
 * an email address.
 */
using System.ComponentModel.DataAnnotations;
using Models;

namespace WSM.ViewModels.User
{
    public class IndexViewModel
    {
        public List<ActiveDirectoryAssignedRole> AdAssignedRoles { get; set; }
        public IEnumerable<WsmUser> Users {  get; set; }

        [Display(Name = "Search User")]
        public string SearchUser { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Shown on forms with the label Results; Pages and UserCount both start at 20.
        /// </summary>
        [Display(Name ="Results")]
        public int Pages { get; set; } =20;

        [Display(Name = "Users")]
        public int UserCount { get; set; } = 20;


    }
}
