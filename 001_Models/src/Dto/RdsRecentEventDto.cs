namespace Models.Dto
{
    /// <summary>
    /// One RDS event for the database instance. Category is the event's categories joined with ", ".
    /// </summary>
    public sealed class RdsRecentEventDto
    {
        public DateTime EventTimeUtc { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
    }
}
