namespace WSM.ViewModels.Workspaces;

public class ChangeVolumeViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    public int? RootVolumeSizeGib { get; set; }

    public int? UserVolumeSizeGib { get; set; }

    /// <summary>"Root Volume" and "User Volume".</summary>
    public List<string> VolumeList { get; set; }

    public List<int> VolumeOptions { get; set; }

    /// <summary>"Root Volume" changes the root volume; any other value changes the user volume.</summary>
    public string SelectedVolume { get; set; }

    public int? SelectedVolumeSize { get; set; }
}
