/*
 * Adapts scheduled power actions to the EC2 service. Start passes a "Scheduled Start" reason, and
 * both stop variants pass a "Scheduled Stop" reason with fixed flag arguments.
 */
using Services.AmazonWsm;
using Services.Interfaces;

namespace Services;

public sealed class Ec2PowerService : IEc2PowerService
{
    private readonly IAmazonEc2Service _amazonEc2Service;

    public Ec2PowerService(IAmazonEc2Service amazonEc2Service)
    {
        _amazonEc2Service = amazonEc2Service ?? throw new ArgumentNullException(nameof(amazonEc2Service));
    }

    public Task StartAsync(string instanceId)
        => _amazonEc2Service.StartEc2Instance(instanceId, "Scheduled Start");

    public Task StopAsync(string instanceId)
        => _amazonEc2Service.StopEc2Instance(instanceId, "Scheduled Stop", true, false);

    /// <summary>
    /// Differs from StopAsync only in passing false rather than true as the third argument.
    /// </summary>
    public Task FinalStopAsync(string instanceId)
        => _amazonEc2Service.StopEc2Instance(instanceId, "Scheduled Stop", false, false);
}
