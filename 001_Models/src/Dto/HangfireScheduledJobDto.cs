namespace Models.Dto
{
    /// <summary>
    /// A Hangfire job waiting in the scheduled set until EnqueueAt.
    /// </summary>
    public class HangfireScheduledJobDto
    {
        public string JobId { get; set; }
        public string Job { get; set; }
        public string State { get; set; }
        public DateTime? ScheduledAt { get; set; }
        public DateTime? EnqueueAt { get; set; }
    }
}
