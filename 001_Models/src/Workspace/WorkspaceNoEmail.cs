namespace Models.Workspace;

/// <summary>
/// A WorkSpace of an AD-integrated directory that holds no e-mail address for its user, so no
/// notice can reach them.
/// </summary>
public class WorkspaceNoEmail
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpId { get; set; }

    public string ComputerName { get; set; }

    public string Username { get; set; }

    public string Name { get; set; }

    public string DirectoryId { get; set; }

    public string Region { get; set; }

    public string State { get; set; }
}
