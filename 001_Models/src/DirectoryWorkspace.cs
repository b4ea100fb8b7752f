/*
 * Stores one workspace per row, combining user identity, network addresses, compute type, volume
 * sizes, encryption, reboot and connection data in a tenant-scoped entity keyed by
 * DirectoryWorkspaceId. Most fields are nullable or length-limited strings checked only by
 * validation. DisplayName is computed from GivenName and Surname and is never stored.
 * WorkspaceTags links the workspace to PortalTag rows.
 */
using Models.Tenancy;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace Models
{
    public class DirectoryWorkspace : IMustHaveTenant
    {
        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        public string AccessIp { get; set; }

        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        public string Account { get; set; }

        public bool? ADEnabled { get; set; }

        public int? AlertCount { get; set; }

        [StringLength(250, ErrorMessage = "Description Max Length is 250")]
        public string AlternateEmail { get; set; }

        /// <summary>
        /// The format shows at most two decimals and drops trailing zeros: 3.456 displays as "3.46"
        /// and 2.0 as "2", while 0 displays as an empty string.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:#.##}")]
        public double? AM { get; set; }

        [DisplayFormat(DataFormatString = "{0:#.##}")]
        public double? AP { get; set; }

        public int? ApProfileId { get; set; }

        public DateTime? AutoChangeAlertTime { get; set; }

        public bool AutoChangePending { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value is 0 rather than missing.
        /// </summary>
        public int AutoStopMinutes { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string BundleId { get; set; }

        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string ChangeTypeTo { get; set; }

        [StringLength(250, ErrorMessage = "Description Max Length is 250")]
        public string ComputerName { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string ComputeTypeName { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string ConnectionState { get; set; }

        public DateTime? CreateDate { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string DirectoryId { get; set; }

        /// <summary>
        /// Key marks this as the primary key even though it is not named Id.
        /// </summary>
        [Key]
        public int DirectoryWorkspaceId { get; set; }
        /// <summary>
        /// Not mapped, so it is recomputed from the name parts on every read.
        /// </summary>
        [NotMapped]
        public string DisplayName
        {
            get
            {
                // A null part concatenates as empty, so a Surname of "Lee" with no GivenName gives
                // " Lee" with a leading space, and both null give a single space.
                return GivenName + " " + Surname;
            }
        }


        [StringLength(250, ErrorMessage = "Description Max Length is 250")]
        public string Email { get; set; }

        [StringLength(500, ErrorMessage = "Description Max Length is 500")]
        public string ErrorMessage { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string GivenName { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string IpAddress { get; set; }

        public DateTime? LastConnect { get; set; }
        public int? UnusedDays { get; set; }
        public DateTime? LastReboot { get; set; }

        public bool LitigationHold { get; set; }

        public string LoginIpAddress { get; set; }

        public string OriginalType { get; set; }

        public bool Orphaned { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string OsVersion { get; set; }

        public string Protocol { get; set; }

        public int? Reboothour { get; set; }

        public TimeSpan? RebootTime { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string RegCode { get; set; }

        /// <summary>
        /// Allows 150 characters, three times the limit on RegCode.
        /// </summary>
        [StringLength(150, ErrorMessage = "Description Max Length is 50")]
        public string RegCodeAlias { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string Region { get; set; }

        public int? RootVolume { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string RunningMode { get; set; }

        public bool SecondaryWorkSpace { get; set; }

        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        public string SecondaryWorkSpId { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string State { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string Surname { get; set; }


        /// <summary>
        /// Capped at 250 characters, unlike the unannotated TenantId on the other entities.
        /// </summary>
        [StringLength(250)]
        public string TenantId { get; set; }

        /// <summary>
        /// Non-nullable, so a row never assigned a time holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime Updatetime { get; set; }

        /// <summary>
        /// Uses the same two-decimal display format as the fields above, so an uptime of 0 shows as
        /// an empty string.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:#.##}")]
        public double? Uptime { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string Username { get; set; }

        public int? UserVolume { get; set; }
        /// <summary>
        /// Virtual with no initializer, so the collection is null on a new object until it is
        /// assigned or loaded.
        /// </summary>
        public virtual ICollection<PortalTag> WorkspaceTags { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string WorkSpId { get; set; }

        public DateTime? TemporaryExpiration { get; set; }

        [StringLength(100, ErrorMessage = "Description Max Length is 100")]
        public string SsmManagedInstanceId { get; set; }
        public bool RootVolumeEncryptionEnabled { get; set; }

        public bool UserVolumeEncryptionEnabled { get; set; }

        /// <summary>
        /// Limited to 250 characters by validation.
        /// </summary>
        [StringLength(250, ErrorMessage = "KMSArn Max Length is 250")]
        public string KmsArn { get; set; }

        /// <summary>
        /// Nullable, so an unknown value is kept apart from an explicit false.
        /// </summary>
        public bool? Byol { get; set; }

        public DateTime? AgentTimestamp { get; set; }

        /// <summary>When the desktop reported joining Entra ID (server local time).</summary>
        public DateTime? EntraJoin { get; set; }

        /// <summary>When the desktop reported enrolling in Intune (server local time).</summary>
        public DateTime? IntuneEnrollment { get; set; }

        public bool NestedVirtualizationEnabled { get; set; }


    }
}
