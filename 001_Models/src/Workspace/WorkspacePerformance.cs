namespace Models.Workspace;

/// <summary>
/// A WorkSpace on the over- or under-provisioned report. AlertCount carries the utilisation
/// streak: positive while the desktop runs hot (under-provisioned), negative while it runs cold
/// (over-provisioned). ChangeTypeTo is the compute type recommended, when there is one.
/// </summary>
public class WorkspacePerformance
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpId { get; set; }

    public string ComputerName { get; set; }

    public string Username { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }

    public string DirectoryId { get; set; }

    public string ComputeTypeName { get; set; }

    public string ChangeTypeTo { get; set; }

    /// <summary>Average processor use (percent).</summary>
    public double? AP { get; set; }

    /// <summary>Average memory use (percent).</summary>
    public double? AM { get; set; }

    public int? AlertCount { get; set; }

    public DateTime? AutoChangeAlertTime { get; set; }
}
