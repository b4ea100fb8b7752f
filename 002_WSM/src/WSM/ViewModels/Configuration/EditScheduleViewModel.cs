using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// Adds or edits one EC2 schedule type: start and stop times for weekdays, Saturday and Sunday.
    /// Id is 0 when adding.
    /// </summary>
    public class EditScheduleViewModel
    {
        public int Id { get; set; }

        public string ScheduleName { get; set; }

        public TimeSpan? WeekdayStart { get; set; }

        public TimeSpan? WeekdayStop { get; set; }

        public TimeSpan? SaturdayStart { get; set; }

        public TimeSpan? SaturdayStop { get; set; }

        public TimeSpan? SundayStart { get; set; }

        public TimeSpan? SundayStop { get; set; }

        /// <summary>All schedule types.</summary>
        public List<Ec2ScheduleType> Schedules { get; set; }
    }
}
