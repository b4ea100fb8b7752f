using Models;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// The processes recorded on one machine for one day. A personal workspace is named by
/// ComputerName and Username; a pooled session by InstanceId and UserId.
/// </summary>
public class ProcessInformationViewModel
{
    public string ComputerName { get; set; }

    public string Username { get; set; }

    public string InstanceId { get; set; }

    public string UserId { get; set; }

    public DateTime ProcessDate { get; set; }

    public List<WorkSpaceProcess> Processes { get; set; }

    /// <summary>The user's logon stage timings for the day (personal workspaces only).</summary>
    public List<WorkspaceStartupMetric> StartupMetrics { get; set; }
}
