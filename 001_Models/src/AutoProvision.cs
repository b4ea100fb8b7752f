/*
 * Entity, marked IMustHaveTenant, holding one auto-provisioning profile. It records the account,
 * region, directory, bundle and group to use, day counts for deletion, notices, extensions and
 * temporary use, and flags for encryption, profiles and directory choice. Its Directories and the
 * AutoProvisionTag rows refer back to it by Id.
 */
using Models.Tenancy;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class AutoProvision : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        [StringLength(50)]
        public string AccountId { get; set; }

        /// <summary>
        /// Each day count is nullable, so a profile can leave any of them unset instead of storing
        /// zero.
        /// </summary>
        public int? AutoDeleteDays { get; set; }

        public int? AutoDeleteSafetyDays { get; set; }

        [StringLength(50)]
        public string BundleId { get; set; }

        [StringLength(50)]
        public string DirectoryId { get; set; }

        public int? EmailNotificationDays { get; set; }

        public bool EnableProfile { get; set; }

        public bool EncryptRoot { get; set; }

        public bool EncryptUser { get; set; }

        public int? ExtensionDays { get; set; }

        [StringLength(50)]
        public string GroupName { get; set; }

        public string Mode { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        public int? TemporaryDays { get; set; }

        public string TenantId { get; set; }

        public bool TerminateOnGroupRemoval { get; set; }

        public DateTime UpdateTime { get; set; }

        public bool UseEntra { get; set; }

        public bool UseMultipleDirectories { get; set; }

        /// <summary>
        /// Rows of AutoProvisionDirectory whose AutoProvisionId is this profile's Id.
        /// </summary>
        public virtual ICollection<AutoProvisionDirectory> Directories { get; set; }
    }
}
