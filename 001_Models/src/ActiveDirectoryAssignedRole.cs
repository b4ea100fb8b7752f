/*
 * Entity recording that a user holds a role through a directory group, with the date it was
 * assigned. The three ForeignKey attributes tie each id property to its navigation, so each id
 * must name an existing row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class ActiveDirectoryAssignedRole {
        [Key]
        public int Id { get; set; }

        public int ActiveDirectoryGroupId { get; set; }

        public DateTime DateAssigned { get; set; }

        public Guid UserId { get; set; }

        public Guid WsmRoleId { get; set; }

        [ForeignKey("ActiveDirectoryGroupId")]
        public virtual ActiveDirectoryGroup ActiveDirectoryGroup { get; set; }

        [ForeignKey("UserId")]
        public virtual WsmUser WsmUser { get; set; }

        [ForeignKey("WsmRoleId")]
        public virtual WsmRole WsmRole { get; set; }
    }
}
