/*
 * Stores one tenant's settings as a single record of flags, thresholds, webhook endpoints and
 * secrets, which other code reads property by property. Only PasswordExpiryDays carries Required,
 * and only RdsDatabaseName and MapMigratedCode carry a length limit. The remaining strings may
 * therefore be null or any length, and the nullable ints may be left unset.
 */
using Models.Tenancy;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Models
{
    public class CustomSettings : IMustHaveTenant
    {
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// Declared as a nullable int with Required, so a form that posts no value fails model
        /// validation as missing instead of silently binding zero.
        /// </summary>
        [Display(Name = "Number of days prior to expiry date")]
        [Required]
        public int? PasswordExpiryDays { get; set; }
        [Display(Name = "Simulate Password Expiry")]
        public bool PasswordExpirySimulate { get; set; }
        [Display(Name = "Log Level")]
        public int? LogLevel { get; set; }
        [Display(Name = "Simulate Auto Delete")]
        public bool AutoDeleteSimulate { get; set; }
        [Display(Name = "Use Custom KMS Key")]
        public bool CustomKMSKey { get; set; }
        [Display(Name = "Get 'Alternate Email' from specified AD attribute ")]
        public bool GetAlterateEmailFromAD { get; set; }
        [Display(Name = "AD Attribute")]
        public string AlternateEmailAdAttribute { get; set; }
        /// <summary>
        /// DefaultValue is metadata read by designers and serializers; it does not initialize the
        /// property, so a new object still starts at 0 unless other code applies the 24.
        /// </summary>
        [DefaultValue(24)]
        [Display(Name = "Update frequency (hours)")]
        public int UpdateFrequency { get; set; }
        [Display(Name = "Non WorkSpace Password Reminder")]
        public bool NonWorkSpacePasswordReminder { get; set; }
        [Display(Name = "Disable Encrypt By Default")]
        public bool DisableEncryptByDefault { get; set; }
        [Display(Name = "Display Username")]
        public int? VolumeAvailabilityThreshold { get; set; }
        /// <summary>
        /// Both thresholds are nullable, and no attribute here keeps the warning value below the
        /// danger value.
        /// </summary>
        public int? PoolsVolumeWarningThreshold { get; set; }
        public int? PoolsVolumeDangerThreshold { get; set; }
        public bool DisplayUsername { get; set; }
        [Display(Name = "Real Name")]
        public bool DisplayRealName { get; set; }
        [Display(Name = "Show Audit Log")]
        public bool ShowAuditLog { get; set; }
        [Display(Name = "Events to Display")]
        public int? EventsToDisplay { get; set; }
        public bool MMR { get; set; }
        [Display(Name = "Remove Standby on Termination")]
        public bool TerminateStandby { get; set; }

        [Display(Name = "EIM Secret")]
        public string EIMSecret { get; set; }

        [Display(Name = "EIM EndPoint")]
        public string EIMEndPoint { get; set; }

        [Display(Name = "Microsoft Teams WebHook")]
        public string TeamsEndPoint { get; set; }

        [Display(Name = "Slack WebHook")]
        public string SlackEndPoint { get; set; }

        public bool WorkspaceWeb { get; set; }

        public bool WorkspacesPools { get; set; }

        public bool WorkSpacePoolsSplitUnused { get; set; }

        /// <summary>
        /// Plain string with no annotation; its value ties this settings row to one tenant.
        /// </summary>
        public string TenantId { get; set; }

        [Display(Name = "Enable Litigation Hold")]
        public bool EnableLitigationHold { get; set; }

        [Display(Name = "Litigation Hold Secret")]
        public string LitigationHoldSecret { get; set; }

        [Display(Name = "Enable Daily Check")]
        public bool EnableLitigationHoldDailyCheck { get; set; }

        [Display(Name = "Enable Email Reminders")]
        public bool EnableEmailReminders { get; set; }

        public bool WorkspaceEc2 { get; set; }

        public bool EnableAnomolyDetection { get; set; }

        /// <summary>
        /// Nullable, so an unset interval stays null rather than becoming 0 minutes.
        /// </summary>
        [Display(Name = "Latency Fetch Interval (Minutes)")]
        public int? LatencyFetchIntervalMinutes { get; set; }

        /// <summary>
        /// StringLength(100) is checked by validation, so a longer name fails before it is saved.
        /// </summary>
        [Display(Name = "RDS Database Name example 'dorlafen'")]
        [StringLength(100)]
        public string RdsDatabaseName { get; set; }

        /// <summary>
        /// Nullable count of days; null and 0 are distinct values, and nothing here defines what
        /// either means.
        /// </summary>
        [Display(Name = "Terminate Never Connected Days")]
        public int? TerminateNeverConnectedDays { get; set; }

        [Display(Name = "Send Diagnostics ")]
        public bool SendDiagnostics { get; set; }

        /// <summary>
        /// Also capped at 100 characters by validation.
        /// </summary>
        [Display(Name = "Map Migrated Code")]
        [StringLength(100)]
        public string MapMigratedCode { get; set; }
    }
}
