/*
 * A single flat form model for one EC2 instance type: the launch settings (AMI, key pair, security
 * group, subnet, volume, encryption, role), the domain join target and the shutdown settings, with
 * Instances carrying the full list shown beside the form.
 */
using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// Adds or edits one EC2 instance type (the template an instance is launched from). Id is 0
    /// when adding.
    /// </summary>
    public class EditInstanceTypeViewModel
    {
        public int Id { get; set; }

        public string FriendlyName { get; set; }

        public string InstanceType { get; set; }

        public string AmiId { get; set; }

        public string KeyPairName { get; set; }

        public string SecurityGroupId { get; set; }

        public string SubnetId { get; set; }

        public string AwsAccountId { get; set; }

        public string Region { get; set; }

        public bool Enabled { get; set; }

        public int VolumeSizeGB { get; set; }

        public bool Encrypted { get; set; }

        public bool DomainJoin { get; set; }

        /// <summary>
        /// Nothing in this class ties FqdnToJoin and TargetOu to DomainJoin; either may be set or
        /// empty whatever DomainJoin holds.
        /// </summary>
        public string FqdnToJoin { get; set; }

        public string TargetOu { get; set; }

        public int ShutdownWarningMinutes { get; set; }

        public bool SimulateShutdown { get; set; }

        public int CpuSafeShutdownPercent { get; set; }

        public string Ec2Role { get; set; }

        /// <summary>All instance types.</summary>
        public List<Ec2InstanceType> Instances { get; set; }
    }
}
