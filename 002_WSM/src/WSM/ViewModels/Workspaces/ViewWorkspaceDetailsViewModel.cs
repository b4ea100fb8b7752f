using Amazon.WorkSpaces.Model;
using Models;
using Models.Dto;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// The details dialog of one workspace, and (with only MetricCharts and SessionDate set) its
/// session metric charts.
/// </summary>
public class ViewWorkspaceDetailsViewModel
{
    public WorkspacePropertiesDto ThisWorkspace { get; set; }

    /// <summary>The workspace named by ThisWorkspace's secondary id, when there is one.</summary>
    public WorkspacePropertiesDto RelatedWorkspace { get; set; }

    public string DisplayName { get; set; }

    public string SamAccount { get; set; }

    public DescribeTagsResponse Tags { get; set; }

    public List<PortalTask> WorkspaceTasks { get; set; }

    public List<WorkspaceProvisionLog> WorkspaceHistory { get; set; }

    public bool Rdp { get; set; }

    public bool DameWare { get; set; }

    public bool MSRA { get; set; }

    public bool GeoLocationEnabled { get; set; }

    /// <summary>True only when both the root and the user volume are encrypted.</summary>
    public bool Encrypted { get; set; }

    public string KMSDetails { get; set; }

    public string BillingEfficiency { get; set; }

    public string PerformanceEfficiency { get; set; }

    public DateTime? LastLogin { get; set; }

    public List<WorkspaceActivity> Activity { get; set; }

    public string ClientIp { get; set; }

    public string ClientVersion { get; set; }

    public string UserDevice { get; set; }

    public string Platform { get; set; }

    public WorkSpaceClientVersionInfo WorkSpaceClientVersionInfo { get; set; }

    public DateTime ProcessDate { get; set; }

    public List<Stat> Stats { get; set; }

    public List<AggregatedUtilisationData> AggStats { get; set; }

    /// <summary>Percentage of the root volume free in the latest stat.</summary>
    public decimal? FreeC { get; set; }

    /// <summary>Percentage of the user volume free in the latest stat.</summary>
    public decimal? FreeD { get; set; }

    public List<MetricChartImageViewModel> MetricCharts { get; set; }

    public DateTime SessionDate { get; set; }
}
