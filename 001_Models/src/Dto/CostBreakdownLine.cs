namespace Models.Dto;

/// <summary>
/// One group of a monthly cost breakdown (by account, compute type, region or workspace).
/// OptimisedCost is ActualCost less RunningModeSavings and UnusedSavings.
/// </summary>
public class CostBreakdownLine
{
    public string GroupedBy { get; set; }

    public int TotalHours { get; set; }

    public decimal ActualCost { get; set; }

    public decimal RunningModeSavings { get; set; }

    public decimal UnusedSavings { get; set; }

    public decimal OptimisedCost { get; set; }

    /// <summary>
    /// Number of workspace records in the group.
    /// </summary>
    public int Count { get; set; }
}
