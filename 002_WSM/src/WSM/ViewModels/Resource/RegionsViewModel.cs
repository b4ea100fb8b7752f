
/*
 * Carries the region list and an MMR flag to the regions view.
 */
namespace WSM.ViewModels.Resource;

public class RegionsViewModel
{
    public bool MMR { get; set; }

    public List<Region> Regions { get; set; }
}
