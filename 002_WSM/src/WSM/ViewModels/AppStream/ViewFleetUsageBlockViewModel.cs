using Models;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// A fleet's capacity history for one hour block.
/// </summary>
public class ViewFleetUsageBlockViewModel
{
    public List<FleetUsage> FleetHistory { get; set; }
}
