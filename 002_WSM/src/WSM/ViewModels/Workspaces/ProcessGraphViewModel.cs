using Models.Dto;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// CPU and memory use of one process over time. A personal workspace is named by ComputerName; a
/// pooled session by InstanceId and UserId.
/// </summary>
public class ProcessGraphViewModel
{
    public string ProcessName { get; set; }

    public string ComputerName { get; set; }

    public string InstanceId { get; set; }

    public string UserId { get; set; }

    public DateTime ProcessDate { get; set; }

    public List<AggregatedUtilisationData> CpuData { get; set; }

    public List<AggregatedUtilisationData> MemData { get; set; }
}
