namespace Models.Dto
{
    /// <summary>
    /// A Hangfire job sitting in one of the queues.
    /// </summary>
    public class HangfireEnqueuedJobDto
    {
        public string JobId { get; set; }
        public string Queue { get; set; }
        public string Job { get; set; }
        public DateTime? EnqueuedAt { get; set; }
        public string State { get; set; }
    }
}
