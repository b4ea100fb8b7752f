/*
 * Entity for one streaming fleet in an account and region: its identity, image, instance type,
 * status and capacity counts, plus a Remove flag and created and update times.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class Fleet {
        [Key]
        public int Id { get; set; }

        public string AccountID { get; set; }

        public string Arn { get; set; }

        /// <summary>
        /// The capacity counts are nullable, so a fleet can have no figure instead of a zero.
        /// </summary>
        public int? Available { get; set; }

        public DateTime CreatedTime { get; set; }

        public string Description { get; set; }

        public int? Desired { get; set; }

        public string DisplayName { get; set; }

        public string FleetType { get; set; }

        public string ImageName { get; set; }

        public int? InUse { get; set; }

        public string InstanceType { get; set; }

        public string Name { get; set; }

        public string Region { get; set; }

        public bool Remove { get; set; }

        public int? Running { get; set; }

        public string Status { get; set; }

        public DateTime UpdateTime { get; set; }
    }
}
