
/*
 * Holds process name, directory and compute type filters with matching process report rows.
 */
namespace WSM.ViewModels.Reports;

public class ProcessBreakdownViewModel
{
    public string ProcessName { get; set; }

    public string DirectoryId { get; set; }

    public string ComputeType { get; set; }

    public List<ProcessReportDto> Results { get; set; }
}
