namespace Models.Dto;

/// <summary>
/// A WorkSpaces directory found in an account and region.
/// </summary>
public class DirectoryRegionItem
{
    public string Account { get; set; }
    public string Region { get; set; }
    public string DirectoryId { get; set; }
    public string DirectoryName { get; set; }
}
