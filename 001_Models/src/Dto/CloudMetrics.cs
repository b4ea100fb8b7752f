/*
 * Five integer counts: connected users, stopped, available, unhealthy and disconnected.
 */
namespace Models.Dto;

public class CloudMetrics
{
    public int UserConnected { get; set; }

    public int Stopped { get; set; }

    public int Available { get; set; }

    public int Unhealthy { get; set; }

    public int Disconnect { get; set; }
}
