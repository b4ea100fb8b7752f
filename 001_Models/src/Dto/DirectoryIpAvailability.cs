namespace Models.Dto;

/// <summary>
/// AvailableIpCount counts the directories whose free subnet IPs exceed their WorkSpaces.
/// </summary>
public class DirectoryIpAvailability
{
    public int DirectoryCount { get; set; }

    public int AvailableIpCount { get; set; }
}
