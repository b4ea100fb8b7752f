
/*
 * Holds bundle lists, a bundle filter, an AWSBundles flag and an optional test filter ID for one
 * view.
 */
namespace WSM.ViewModels.Resource;

public class BundlesViewModel
{
    public List<BundleDto> Bundles { get; set; }

    public BundleFilter BundleFilter { get; set; }

    public bool AWSBundles { get; set; }

    public List<Bundle> FilteredBundles { get; set; }

    public int? TestFilterId { get; set; }
}
