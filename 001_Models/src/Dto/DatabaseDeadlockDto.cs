namespace Models.Dto
{
    /// <summary>
    /// One deadlock from the system_health session. Resources are "object / index" names and
    /// GraphXml is the raw deadlock graph.
    /// </summary>
    public sealed class DatabaseDeadlockDto
    {
        public DateTime EventTimeUtc { get; set; }
        public string GraphXml { get; set; }
        public List<string> Resources { get; set; } = new();
        public List<DeadlockProcessDto> Processes { get; set; } = new();
    }

    public class DeadlockProcessDto
    {
        public string SessionId { get; set; }
        public bool IsVictim { get; set; }
        public string Hostname { get; set; }
        public string Application { get; set; }
        public string Transaction { get; set; }
        public string IsolationLevel { get; set; }
        public string SqlText { get; set; }
    }
}
