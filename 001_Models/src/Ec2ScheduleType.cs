using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// A named set of times that is copied onto an Ec2Schedule.
    /// </summary>
    public class Ec2ScheduleType {
        [Key]
        public int Id { get; set; }

        public string ScheduleName { get; set; }

        public TimeSpan? WeekdayStart { get; set; }
        public TimeSpan? WeekdayStop { get; set; }
        public TimeSpan? SaturdayStart { get; set; }
        public TimeSpan? SaturdayStop { get; set; }
        public TimeSpan? SundayStart { get; set; }
        public TimeSpan? SundayStop { get; set; }
    }
}
