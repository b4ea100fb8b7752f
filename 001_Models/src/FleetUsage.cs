/*
 * Entity for one fleet's capacity on a Date: available, desired, in-use and running counts, with
 * its account, region and image. The counts are required ints.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class FleetUsage {
        [Key]
        public int Id { get; set; }

        public string AccountId { get; set; }

        public int Available { get; set; }

        public DateTime Date { get; set; }

        public int Desired { get; set; }

        public string FleetName { get; set; }

        public string Image { get; set; }

        public int InUse { get; set; }

        public string Region { get; set; }

        public int Running { get; set; }
    }
}
