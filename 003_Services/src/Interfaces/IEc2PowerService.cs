/*
 * Declares starting, stopping and final-stopping an EC2 instance by its id.
 */
namespace Services.Interfaces;

public interface IEc2PowerService {
    Task StartAsync(string instanceId);
    Task StopAsync(string instanceId);
    Task FinalStopAsync(string instanceId);
}
