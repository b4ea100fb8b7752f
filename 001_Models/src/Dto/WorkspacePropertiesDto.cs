namespace Models.Dto;

/// <summary>
/// The properties of one workspace as the details dialog shows them. It reads through to the
/// DirectoryWorkspace it was built from, so a change made to that workspace afterwards (e.g. the
/// State set when the user is missing from the directory) shows in the dialog.
/// </summary>
public class WorkspacePropertiesDto
{
    private readonly DirectoryWorkspace _workspace;

    public WorkspacePropertiesDto(DirectoryWorkspace workspace)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
    }

    public int DirectoryWorkspaceId => _workspace.DirectoryWorkspaceId;

    public string WorkSpId => _workspace.WorkSpId;

    public string Account => _workspace.Account;

    public string Region => _workspace.Region;

    public string DirectoryId => _workspace.DirectoryId;

    public string Username => _workspace.Username;

    public string ComputerName => _workspace.ComputerName;

    public string IpAddress => _workspace.IpAddress;

    public string State => _workspace.State;

    public string ConnectionState => _workspace.ConnectionState;

    public string RunningMode => _workspace.RunningMode;

    public string ComputeTypeName => _workspace.ComputeTypeName;

    public string Protocol => _workspace.Protocol;

    public string BundleId => _workspace.BundleId;

    public int? RootVolume => _workspace.RootVolume;

    public int? UserVolume => _workspace.UserVolume;

    public int? Reboothour => _workspace.Reboothour;

    public DateTime? CreateDate => _workspace.CreateDate;

    public DateTime Updatetime => _workspace.Updatetime;

    public DateTime? TemporaryExpiration => _workspace.TemporaryExpiration;

    public bool LitigationHold => _workspace.LitigationHold;

    public int? ApProfileId => _workspace.ApProfileId;

    public bool SecondaryWorkSpace => _workspace.SecondaryWorkSpace;

    public string SecondaryWorkSpId => _workspace.SecondaryWorkSpId;

    /// <summary>Why the CloudWatch details (client, last activity) could not be read; empty when they could.</summary>
    public string CloudWatchError { get; set; }
}
