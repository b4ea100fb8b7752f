using Models;

namespace WSM.ViewModels.Reports;

/// <summary>
/// One month of workspace provisioning history: the raw log entries and a per-day summary.
/// </summary>
public class WorkspaceProvisioningViewModel
{
    /// <summary>The first day of the reported month.</summary>
    public DateTime Date { get; set; }

    /// <summary>The month's name in the current culture.</summary>
    public string Month { get; set; }

    public List<WorkspaceProvisionLog> Raw { get; set; }

    /// <summary>One entry per day of the month.</summary>
    public List<DayChange> Summary { get; set; }
}
