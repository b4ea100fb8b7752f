using Models;
using Models.Dto;

namespace WSM.ViewModels.Ec2;

/// <summary>
/// One EC2 instance with its utilisation: the details dialog of the EC2 page, and a tile of the
/// user's own instances on the home page.
/// </summary>
public class ViewInstanceDetails
{
    public Ec2Instance Instance { get; set; }

    public List<AggregatedUtilisationData> AggStats { get; set; }

    /// <summary>Percentage of the root volume free in the latest stat.</summary>
    public decimal? FreeC { get; set; }

    /// <summary>Percentage of the user volume free in the latest stat.</summary>
    public decimal? FreeD { get; set; }

    /// <summary>Processor in use in the latest stat.</summary>
    public double? AP { get; set; }

    /// <summary>Memory in use in the latest stat.</summary>
    public double? AM { get; set; }

    /// <summary>The weekday stop time of the instance's schedule, when it has one.</summary>
    public TimeSpan? ShutDownTime { get; set; }
}
