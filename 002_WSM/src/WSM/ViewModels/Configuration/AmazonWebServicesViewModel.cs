/*
 * Holds the AWS section's settings in one flat object that the page form binds. The flags default
 * to false, the nullable numbers stay null when their boxes are empty, and the lists are null
 * until something fills them.
 */
using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The AWS section of the settings page: values from the portal configuration and the custom
    /// settings, with the accounts, WorkSpaces Web configurations and EC2 types listed beside them.
    /// </summary>
    public class AmazonWebServicesViewModel
    {
        public bool MultiAccount { get; set; }
        public string Region { get; set; }
        public List<AWSAccount> Accounts { get; set; }
        public bool AwsBundles { get; set; }

        /// <summary>
        /// Restricts tag names to the fixed list (PortalConfiguration.TagNames).
        /// </summary>
        public bool FixedValues { get; set; }
        public bool CustomKMSKey { get; set; }
        /// <summary>
        /// Null rather than 0 when no discount is entered, so the two cases stay apart.
        /// </summary>
        public decimal? DiscountPercent { get; set; }
        public bool AppStream { get; set; }
        public string AppStreamBucket { get; set; }
        public string AppStreamSettings { get; set; }

        public bool WorkSpaces { get; set; }
        public int? ServiceUpdateFrequency { get; set; }
        public bool AutoProvision { get; set; }
        /// <summary>
        /// APFrequency and ASTimeout are plain ints, so an empty box cannot bind to them and leaves
        /// a model error instead.
        /// </summary>
        public int APFrequency { get; set; }
        public bool UnhealthyReboot { get; set; }
        public bool GlobalAST { get; set; }
        public int ASTimeout { get; set; }
        /// <summary>
        /// The AutoDelete fields form one group; the day counts are nullable, unlike the flags.
        /// </summary>
        public bool AutoDelete { get; set; }
        public int? AutoDeleteDays { get; set; }
        public bool AutoDeleteExcludeNotConnected { get; set; }
        public int? AutoDeleteSafetyDays { get; set; }
        public bool AutoDeleteAutoStop { get; set; }
        public bool AutoDeleteSimulate { get; set; }
        public bool Reboot { get; set; }
        public string RebootTag { get; set; }
        public bool DisplayRealName { get; set; }
        public bool DisplayUsername { get; set; }
        public bool MMR { get; set; }
        public bool TerminateStandby { get; set; }
        public bool DisableEncryptByDefault { get; set; }
        public int? VolumeAvailabilityThreshold { get; set; }
        public int? TerminateNeverConnectedDays { get; set; }
        public bool EnableAnomolyDetection { get; set; }

        /// <summary>
        /// Minutes between latency fetches (CustomSettings.LatencyFetchIntervalMinutes).
        /// </summary>
        public int? LatencyFetchFrequency { get; set; }

        public bool WorkSpacesWeb { get; set; }
        /// <summary>
        /// Null until filled, like the other lists here; a view that iterates it needs it set.
        /// </summary>
        public List<WorkspacesWebConfiguration> WorkspacesWebConfigurations { get; set; }

        public bool WorkSpacesPools { get; set; }
        public bool WorkSpacePoolsSplitUnused { get; set; }
        /// <summary>
        /// Two independent nullable thresholds for pool volumes; each is null when left blank.
        /// </summary>
        public int? PoolsVolumeWarningThreshold { get; set; }
        public int? PoolsVolumeDangerThreshold { get; set; }

        public bool WorkspaceEc2 { get; set; }
        public List<Ec2InstanceType> Ec2InstanceTypes { get; set; }
        public List<Ec2ScheduleType> Ec2ScheduleTypes { get; set; }
    }
}
