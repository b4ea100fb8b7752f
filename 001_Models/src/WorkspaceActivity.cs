using Microsoft.EntityFrameworkCore;
using Models.Tenancy;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    /// <summary>
    /// Stored in table Activities. The index leads with ComputeTypeName, so it helps mainly queries
    /// that filter on that first.
    /// </summary>
    [Table("Activities")]
    [Index(nameof(ComputeTypeName), nameof(Username), nameof(ActivityTime), Name = "IX_WorkSpId")]
    public class WorkspaceActivity : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string ComputeTypeName { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string Username { get; set; }

        /// <summary>
        /// Renaming the property keeps the column ActivityDescription.
        /// </summary>
        [Column("ActivityDescription")]
        public string Activity { get; set; }

        public DateTime ActivityTime { get; set; }

        [StringLength(50)]
        public string InstanceId { get; set; }

        /// <summary>
        /// The login address of the user's WorkSpace, set after the insert by
        /// ActivityPostProcessor; null until then.
        /// </summary>
        [StringLength(50)]
        public string LoginIpAddress { get; set; }

        /// <summary>Where LoginIpAddress is ("City, Region, Country"), from the IP location cache.</summary>
        [StringLength(250)]
        public string Location { get; set; }
        public string TenantId { get; set; }
    }
}
