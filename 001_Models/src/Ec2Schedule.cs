using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// Start and stop times for one EC2 instance. A null time means no job for that day and action.
    /// </summary>
    public class Ec2Schedule {
        [Key]
        public int Id { get; set; }

        public string InstanceId { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// IANA time zone name, e.g. "Europe/London".
        /// </summary>
        public string TimeZoneId { get; set; }

        public TimeSpan? WeekdayStart { get; set; }
        public TimeSpan? WeekdayStop { get; set; }
        public TimeSpan? SaturdayStart { get; set; }
        public TimeSpan? SaturdayStop { get; set; }
        public TimeSpan? SundayStart { get; set; }
        public TimeSpan? SundayStop { get; set; }

        public string Notes { get; set; }
    }
}
