using Amazon.WorkSpaces;

namespace WSM.ViewModels.Workspaces;

public class ChangeModeViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    public List<RunningMode> RunningModes { get; set; }

    public string RunningMode { get; set; }

    /// <summary>
    /// Hours before an AUTO_STOP workspace stops; the post caps it at 16 and defaults it to 1.
    /// </summary>
    public int? AutoStopTime { get; set; }
}
