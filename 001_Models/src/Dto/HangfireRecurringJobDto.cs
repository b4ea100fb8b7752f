namespace Models.Dto
{
    /// <summary>
    /// A Hangfire recurring job. Job is the job's method as text.
    /// </summary>
    public class HangfireRecurringJobDto
    {
        public string Id { get; set; }
        public string Job { get; set; }
        public string Cron { get; set; }
        public string Queue { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime? LastExecution { get; set; }
        public DateTime? NextExecution { get; set; }
        public string LastJobId { get; set; }
        public string Error { get; set; }
    }
}
