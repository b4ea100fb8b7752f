/*
 * Entity of five integer counts by state (available, disconnected, stopped, unhealthy, connected),
 * keyed by a Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class CloudWatchMetric {
        [Key]
        public Guid Id { get; set; }

        public int Available { get; set; }

        public int Disconnect { get; set; }

        public int Stopped { get; set; }

        public int Unhealthy { get; set; }

        public int UserConnected { get; set; }
    }
}
