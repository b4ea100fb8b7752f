using Models.Attributes;

namespace Models.Dto
{
    /// <summary>
    /// One pool session as a log row. The times are already formatted as "dd/MM/yyyy HH:mm:ss" and
    /// Duration reads like "2 hrs 30 mins" or "N/A".
    /// </summary>
    public class WorkspacePoolLogDto
    {
        [CsvHeader("Session ID")] public string SessionId { get; set; }
        [CsvHeader("Instance ID")] public string InstanceId { get; set; }
        [CsvHeader("User ID")] public string UserId { get; set; }
        [CsvHeader("Session Start")] public string SessionStart { get; set; }
        [CsvHeader("Session Expiry")] public string SessionExpiry { get; set; }
        [CsvHeader("Session End")] public string SessionEnd { get; set; }
        [CsvHeader("Connection State")] public string ConnectionState { get; set; }
        [CsvHeader("Duration")] public string Duration { get; set; }
    }
}
