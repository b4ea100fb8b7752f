/*
 * One cost summary row for a WorkSpace: billable hours, total and actual cost, and savings split
 * into running-mode and unused amounts.
 */
namespace Models.Dto;

public class CalculatedCostSummaryLine
{
    public string WorkspaceID { get; set; }

    public string Region { get; set; }

    public string AccountId { get; set; }

    public string BundleType { get; set; }

    public int BillableHours { get; set; }

    public decimal TotalCost { get; set; }

    public decimal ActualCost { get; set; }

    public decimal RunningModeSavings { get; set; }

    public decimal UnusedSavings { get; set; }
}
