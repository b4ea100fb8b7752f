using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    /// <summary>
    /// An EC2 instance tagged WSM-Managed=true, as last synced from AWS.
    /// </summary>
    public class Ec2Instance {
        [Key]
        public int Id { get; set; }

        public string InstanceId { get; set; }

        public string Name { get; set; }

        public string ComputerName { get; set; }

        /// <summary>
        /// The computer name asked for when the instance was created, kept apart from the
        /// ComputerName read back from the instance's tags.
        /// </summary>
        [Column(TypeName = "varchar(200)")]
        [StringLength(200)]
        public string RequiredComputerName { get; set; }

        public string InstanceType { get; set; }

        public string State { get; set; }

        public string BootMode { get; set; }

        public string Platform { get; set; }

        public string Architecture { get; set; }

        public string AvailabilityZone { get; set; }

        public string PrivateIpAddress { get; set; }

        public string PublicIpAddress { get; set; }

        public string KeyName { get; set; }

        public DateTime LaunchTime { get; set; }

        public string MonitoringState { get; set; }

        public string Account { get; set; }

        public string Region { get; set; }

        public int RdsGroupJoinCount { get; set; }

        public int? Ec2InstanceTypeId { get; set; }

        [ForeignKey("Ec2InstanceTypeId")]
        public virtual Ec2InstanceType Ec2InstanceType { get; set; }

        public int? Ec2ScheduleId { get; set; }

        [ForeignKey("Ec2ScheduleId")]
        public virtual Ec2Schedule Ec2Schedule { get; set; }

        public virtual ICollection<Ec2InstanceTag> Ec2Tags { get; set; }
    }
}
