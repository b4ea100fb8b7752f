using Models.Dto;

namespace WSM.ViewModels.Reports;

/// <summary>
/// One user's activity over one day, as metrics built by UserActivityProcessor.
/// </summary>
public class UserActivityBreakdownViewModel
{
    public string Username { get; set; }

    public DateTime Date { get; set; }

    public bool DisableDate { get; set; }

    public List<ActivityMetric> Metrics { get; set; }
}
