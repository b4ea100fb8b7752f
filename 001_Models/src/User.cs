/*
 * Holds a portal user's user name, name and email, scoped by TenantId, with UserRoles listing the
 * user's PortalUserRole links.
 */
using Models.Tenancy;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class User : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        [StringLength(150, ErrorMessage = "Description Max Length is 25")]
        public string UserName { get; set; }

        [StringLength(150, ErrorMessage = "Description Max Length is 25")]
        public string Name { get; set; }

        /// <summary>
        /// Besides the 250-character limit, the EmailAddress attribute rejects text that is not
        /// email-shaped when data-annotation validation runs.
        /// </summary>
        [DataType(DataType.EmailAddress)]
        [EmailAddress]
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string Email { get; set; }

        public string TenantId { get; set; }
        public virtual ICollection<PortalUserRole> UserRoles { get; set; }
    }
}
