
/*
 * Carries account, region, directory and bundle identifiers with the bundle's image list for one
 * view.
 */
namespace WSM.ViewModels.Reports;

public class BundleImageViewModel
{
    public string Account { get; set; }

    public string Region { get; set; }

    public string Directory { get; set; }

    public string BundleId { get; set; }

    public List<BundleImage> BundleImages { get; set; }
}
