
/*
 * Carries the cost breakdown lines shown in the cost summary drill-down.
 */
namespace WSM.ViewModels.Reports;

public class CostSummaryDrillDownViewModel
{
    public List<CostBreakdownLine> CostSummaryDrilldown { get; set; }
}
