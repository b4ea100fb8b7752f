/*
 * One summary row counting WorkSpaces per account, region, directory and bundle, with bundle and
 * image names.
 */
namespace Models.Dto;

public class BundleOverviewDto
{
    public string Account { get; set; }

    public string Region { get; set; }

    public string Directory { get; set; }

    public string BundleId { get; set; }

    public string BundleName { get; set; }

    public string ImageName { get; set; }

    public int WorkSpaceCount { get; set; }
}
