namespace Models.Dto;

/// <summary>
/// A workspace count per category: an efficiency category, or a compute type. Read with
/// SqlQueryRaw, so the property names are the query's column names.
/// </summary>
public class CostOptimiserEfficiencyStat
{
    public string Category { get; set; }

    public int Total { get; set; }
}
