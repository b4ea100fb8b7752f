namespace WSM.ViewModels.Reports;

/// <summary>
/// The workspaces created and deleted on one day of the provisioning report's month.
/// </summary>
public class DayChange
{
    public DateTime Date { get; set; }

    public int Created { get; set; }

    public int Deleted { get; set; }
}
