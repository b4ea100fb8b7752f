/*
 * Shapes for ending a process on an instance. An agent registration gives instance, user, Windows
 * session and agent process id. A request names the target by account, region, fleet, instance,
 * user, process id and start time. A command adds its own id, a session, and issue and expiry
 * times. A result returns a status string for a command id.
 */
namespace Models.Dto;

public sealed class ProcessAgentRegistration
{
    public string InstanceId { get; set; } = "";
    public string Username { get; set; } = "";
    public int WindowsSessionId { get; set; }
    public int AgentProcessId { get; set; }
}

public sealed class EndProcessRequest
{
    public string Account { get; set; } = default!;
    public string Region { get; set; } = default!;
    public string Fleet { get; set; } = default!;
    public string InstanceId { get; set; } = default!;
    public string Username { get; set; } = default!;
    public int ProcessId { get; set; }
    public DateTime StartedUtc { get; set; }
}

public sealed class EndProcessCommand
{
    public Guid CommandId { get; set; }
    public string InstanceId { get; set; } = default!;
    public string Username { get; set; } = default!;
    public int WindowsSessionId { get; set; }
    public int ProcessId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime IssuedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

public sealed class EndProcessResult
{
    public Guid CommandId { get; set; }
    public string Status { get; set; } = default!;
}
