
/*
 * Holds the selected directory ID, the directories to choose from, and CPU and memory process
 * query results.
 */
namespace WSM.ViewModels.Reports;

public class HighResourceUsageViewModel
{
    public string DirectoryId { get; set; }

    public List<Models.Directory> AvailableDirectories { get; set; }

    public List<ProcessReportCpuQueryResult> CpuResults { get; set; }

    public List<ProcessReportMemQueryResult> MemResults { get; set; }
}
