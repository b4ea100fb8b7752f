namespace Models.Dto;

/// <summary>
/// Read with SqlQueryRaw, so the property names are the query's column names. Month is "yyyy-MM"
/// and MonthDisplay "MMM yy".
/// </summary>
public class CostOptimiserMonthCost
{
    public string Month { get; set; }

    public string MonthDisplay { get; set; }

    public decimal TotalSpend { get; set; }
}
