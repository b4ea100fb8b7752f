/*
 * Entity for a directory group, keyed by an int Id and also carrying the group's ObjectGuid.
 * GroupName is limited to 500 characters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class ActiveDirectoryGroup {
        [Key]
        public int Id { get; set; }

        [StringLength(500)]
        public string GroupName { get; set; }

        public Guid ObjectGuid { get; set; }

        /// <summary>
        /// Inverse of ActiveDirectoryGroupRoleMapping.ActiveDirectoryGroup.
        /// </summary>
        public virtual ICollection<ActiveDirectoryGroupRoleMapping> RoleMappings { get; set; }
    }
}
