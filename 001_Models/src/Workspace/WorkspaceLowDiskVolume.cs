namespace Models.Workspace;

/// <summary>
/// A workspace low on disk space. The percentages are the free share of each volume, compared
/// against the configured availability threshold.
/// </summary>
public class WorkspaceLowDiskVolume
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpId { get; set; }

    public string ComputerName { get; set; }

    public string Username { get; set; }

    /// <summary>When the agent reported the volume sizes these percentages come from.</summary>
    public DateTime Reported { get; set; }

    public double UserPercentageAvailable { get; set; }

    public double RootPercentageAvailable { get; set; }
}
