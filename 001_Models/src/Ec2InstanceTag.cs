using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// One AWS tag of an Ec2Instance, stored as AWS returned it.
    /// </summary>
    public class Ec2InstanceTag {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Foreign key of Ec2Instance.Ec2Tags; tags are deleted with their instance.
        /// </summary>
        public int Ec2InstanceId { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
