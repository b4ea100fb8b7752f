namespace Services
{
    /// <summary>
    /// Body of the workspace agent's heartbeat call. The shared key travels in a header, not here.
    /// </summary>
    public class HeartbeatRequest
    {
        public string InstanceId { get; set; }
        public string MachineName { get; set; }
    }
}
