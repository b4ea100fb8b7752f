namespace Models.Dto
{
    /// <summary>
    /// An EC2 instance with the actions its state allows and, when it has one, its schedule. The
    /// next start and stop times are formatted in the schedule's time zone.
    /// </summary>
    public class Ec2Dto
    {
        public Ec2Instance Instance { get; set; }
        public bool CanStart { get; set; }
        public bool CanStop { get; set; }
        public bool CanReboot { get; set; }
        public bool CanModify { get; set; }
        public Ec2Schedule Schedule { get; set; }
        public bool HasSchedule { get; set; }
        public bool ScheduleEnabled { get; set; }
        public string TimeZoneId { get; set; }
        public string ScheduleSummary { get; set; }
        public string NextStartLocal { get; set; }
        public string NextStopLocal { get; set; }
        public string CurrentUser { get; set; }
    }
}
