using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// A launch template for EC2 workspaces, chosen by FriendlyName.
    /// </summary>
    public class Ec2InstanceType {
        [Key]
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

        /// <summary>
        /// Size of the root volume; 0 launches with 100 GB.
        /// </summary>
        public int VolumeSizeGB { get; set; }

        public bool Encrypted { get; set; }

        public bool DomainJoin { get; set; }

        [StringLength(200)]
        public string FqdnToJoin { get; set; }

        [StringLength(400)]
        public string TargetOu { get; set; }

        public int ShutdownWarningMinutes { get; set; }

        public bool SimulateShutdown { get; set; }

        public int CpuSafeShutdownPercent { get; set; }

        /// <summary>
        /// Name of the instance profile attached at launch; none when blank.
        /// </summary>
        public string Ec2Role { get; set; }
    }
}
