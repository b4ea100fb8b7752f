namespace WSM.ViewModels.Workspaces;

/// <summary>
/// A temporary workspace's new expiry, read from the protected "workspaceId|date" token of an
/// extension link.
/// </summary>
public class ExtendProvisionViewModel
{
    public string WorkspaceId { get; set; }

    public DateTime ExtensionDate { get; set; }
}
