using Models.Attributes;

namespace Models.Dto;

/// <summary>
/// A workspace's most recent client, from the connection logs. ComputerName and UserName are
/// added from the database and stay null for a workspace it does not hold.
/// </summary>
public class WorkspaceClientDetailRow
{
    [CsvHeader("WorkSpace ID")] public string WorkspaceId { get; set; }

    [CsvHeader("Computer Name")] public string ComputerName { get; set; }

    [CsvHeader("Username")] public string UserName { get; set; }

    [CsvHeader("Client Product")] public string ClientProduct { get; set; }

    [CsvHeader("Platform")] public string Platform { get; set; }

    [CsvHeader("Client Version")] public string ClientVersion { get; set; }

    /// <summary>
    /// UTC time of the latest log event.
    /// </summary>
    [CsvHeader("Last Seen")] public DateTime? LastSeen { get; set; }

    [CsvHeader("Last Login Time")] public DateTime? LastLoginTime { get; set; }
}
