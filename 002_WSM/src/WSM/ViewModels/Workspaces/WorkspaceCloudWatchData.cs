namespace WSM.ViewModels.Workspaces;

/// <summary>
/// The CloudWatch part of a workspace's details, fetched after the dialog opens. ClientIp,
/// WorkspaceClient and LastLogin may hold HTML (a status icon, or a coloured note when nothing
/// was found); ClientIpRaw is the plain address.
/// </summary>
public class WorkspaceCloudWatchData
{
    public string ClientIp { get; set; }

    public string ClientIpRaw { get; set; }

    /// <summary>The client's product, platform and version, after its up-to-date icon.</summary>
    public string WorkspaceClient { get; set; }

    public string LastLogin { get; set; }

    public List<WorkSpaceLogEvent.logevent> LoginEvents { get; set; }
}
