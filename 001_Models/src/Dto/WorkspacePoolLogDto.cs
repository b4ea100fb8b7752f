namespace Models.Dto
{
    /// <summary>
    /// One pool session as a log row. The times are already formatted as "dd/MM/yyyy HH:mm:ss" and
    /// Duration reads like "2 hrs 30 mins" or "N/A".
    /// </summary>
    public class WorkspacePoolLogDto
    {
        public string SessionId { get; set; }
        public string InstanceId { get; set; }
        public string UserId { get; set; }
        public string SessionStart { get; set; }
        public string SessionExpiry { get; set; }
        public string SessionEnd { get; set; }
        public string ConnectionState { get; set; }
        public string Duration { get; set; }
    }
}
