
/*
 * Carries account-region and directory-region items for the status index page.
 */
namespace WSM.ViewModels.Status;

public class StatusIndexViewModel
{
    public List<AccountRegionItem> AccountRegions { get; set; }

    public List<DirectoryRegionItem> DirectionRegions { get; set; }
}
