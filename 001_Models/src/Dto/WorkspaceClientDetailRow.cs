namespace Models.Dto;

/// <summary>
/// A workspace's most recent client, from the connection logs. ComputerName and UserName are
/// added from the database and stay null for a workspace it does not hold.
/// </summary>
public class WorkspaceClientDetailRow
{
    public string WorkspaceId { get; set; }

    public string ComputerName { get; set; }

    public string UserName { get; set; }

    public string ClientProduct { get; set; }

    public string Platform { get; set; }

    public string ClientVersion { get; set; }

    /// <summary>
    /// UTC time of the latest log event.
    /// </summary>
    public DateTime? LastSeen { get; set; }

    public DateTime? LastLoginTime { get; set; }
}
