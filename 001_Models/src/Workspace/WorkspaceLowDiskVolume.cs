namespace Models.Workspace;

/// <summary>
/// A workspace low on disk space. The percentages are the free share of each volume, compared
/// against the configured availability threshold.
/// </summary>
public class WorkspaceLowDiskVolume
{
    public double UserPercentageAvailable { get; set; }

    public double RootPercentageAvailable { get; set; }
}
