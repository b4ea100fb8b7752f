namespace Models.Dto;

/// <summary>
/// One row of the cost optimiser's raw SQL page query: the latest Hours row of a WorkSpace with
/// the WorkSpace's user and compute type and the efficiency status the query works out. Column
/// names and types are those of Hours and DirectoryWorkspaces; GetAnalysisHourData turns each row
/// into a CostOptimisationHoursDto for display.
/// </summary>
public class CostOptimisationHoursRawDto
{
    public string WorkspaceID { get; set; }

    public string InitialMode { get; set; }

    public int BillableHours { get; set; }

    /// <summary>Absolute value of Hours.Saving.</summary>
    public decimal? Saving { get; set; }

    public int UsageThreshold { get; set; }

    public string ChangeReported { get; set; }

    public DateTime DateFetched { get; set; }

    public string NewMode { get; set; }

    public decimal? MonthlyCost { get; set; }

    public decimal? TotalCost { get; set; }

    public string Directory { get; set; }

    public string UserName { get; set; }

    public string ComputeTypeName { get; set; }

    /// <summary>Underused, Overused or Optimized.</summary>
    public string EfficiencyStatus { get; set; }
}
