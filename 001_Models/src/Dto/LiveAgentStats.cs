namespace Models.Dto;

/// <summary>
/// A live sample sent by the agent on an app streaming instance: who and where it was taken, when,
/// and the user's processes at that moment.
/// </summary>
public sealed class LiveAgentStats
{
    public string InstanceId { get; set; }
    public string Username { get; set; }
    public DateTime TimestampUtc { get; set; }
    public List<LiveProcessStats> Processes { get; set; }
}

public sealed class LiveProcessStats
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
    public DateTime StartedUtc { get; set; }
    public bool HasExited { get; set; }
}
