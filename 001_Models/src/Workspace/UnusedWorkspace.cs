namespace Models.Workspace;

/// <summary>
/// A WorkSpace nobody has connected to for the days the report asks for. UnusedDays counts whole
/// days since the last connection, or since creation when it never had one.
/// </summary>
public class UnusedWorkspace
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpId { get; set; }

    public string ComputerName { get; set; }

    public string Username { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }

    public string DirectoryId { get; set; }

    public string ComputeTypeName { get; set; }

    public string RunningMode { get; set; }

    public string State { get; set; }

    public DateTime? CreateDate { get; set; }

    public DateTime? LastConnect { get; set; }

    public int? UnusedDays { get; set; }
}
