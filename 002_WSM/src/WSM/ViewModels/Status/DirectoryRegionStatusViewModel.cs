/*
 * Identifies one account, region and directory by ID and name, and carries that directory's status
 * response.
 */
using Models.Status;

namespace WSM.ViewModels.Status;

public class DirectoryRegionStatusViewModel
{
    public string Account { get; set; }

    public string Region { get; set; }

    public string DirectoryId { get; set; }

    public string DirectoryName { get; set; }

    public DirectoryResponse Status { get; set; }
}
