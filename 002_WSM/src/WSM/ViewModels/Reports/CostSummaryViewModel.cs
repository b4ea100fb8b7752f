
/*
 * Carries cost summary data to one view: summaries, cost history, breakdowns by account, compute
 * type and region, and the cost, mode and type of the most expensive WorkSpace. Memory, CPU and
 * SelectedDate are nullable, so a view must allow for them being unset.
 */
namespace WSM.ViewModels.Reports;

public class CostSummaryViewModel
{
    public bool DryRun { get; set; }

    public List<CostSummary> Summaries { get; set; }

    public CostHistory CostHistory { get; set; }

    public Hours Highlight { get; set; }

    public decimal ExpensiveWorkSpace { get; set; }

    public string ExpensiveWorkSpaceMode { get; set; }

    public string ExpensiveWorkSpaceType { get; set; }

    public double? Memory { get; set; }

    public double? CPU { get; set; }

    public DateTime? SelectedDate { get; set; }

    public List<CostBreakdownLine> BreakdownByAccount { get; set; }

    public List<CostBreakdownLine> BreakdownByComputeType { get; set; }

    public List<CostBreakdownLine> BreakdownByRegion { get; set; }
}
