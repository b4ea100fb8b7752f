namespace Models.Dto;

/// <summary>
/// One row of the cost optimiser table. BillableHours, Cost, Saving, Projection and
/// SuggestedChange are display text; BillableHours and Projection hold HTML.
/// </summary>
public class CostOptimisationHoursDto
{
    public string WorkspaceId { get; set; }

    public string Username { get; set; }

    public string ComputeTypeName { get; set; }

    public string Directory { get; set; }

    public string InitialMode { get; set; }

    public string NewMode { get; set; }

    public string BillableHours { get; set; }

    public int UsuageThreshold { get; set; }

    public string ChangeReported { get; set; }

    public double AverageDayHours { get; set; }

    public double ProjectedHours { get; set; }

    public string Cost { get; set; }

    public string Saving { get; set; }

    public string Projection { get; set; }

    public string SuggestedChange { get; set; }
}
