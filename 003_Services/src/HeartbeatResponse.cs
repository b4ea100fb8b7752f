namespace Services
{
    /// <summary>
    /// Answer to an agent heartbeat. Success is false when the agent is refused, and Actions lists
    /// what the agent is asked to do next.
    /// </summary>
    public class HeartbeatResponse
    {
        public bool Success { get; set; }
        public List<HeartbeatAction> Actions { get; set; } = new();
    }

    /// <summary>
    /// One thing the agent is asked to do; Type names it.
    /// </summary>
    public class HeartbeatAction
    {
        public string Type { get; set; }
    }
}
