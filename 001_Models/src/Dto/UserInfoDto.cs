namespace Models.Dto;

/// <summary>
/// One workspace of a user, as the information API returns it. TerminationDate is set only when
/// a termination task exists for the workspace.
/// </summary>
public class UserInfoDto
{
    public string UserName { get; set; }

    public string WorkSpaceId { get; set; }

    public string ComputerName { get; set; }

    public string State { get; set; }

    public bool SecondaryWorkSpace { get; set; }

    public DateTime? CreatedDate { get; set; }

    public DateTime? LastActivity { get; set; }

    public DateTime? TerminationDate { get; set; }

    /// <summary>
    /// The directory's connection alias when it has one, else the workspace's registration code.
    /// </summary>
    public string RegistrationCode { get; set; }
}
