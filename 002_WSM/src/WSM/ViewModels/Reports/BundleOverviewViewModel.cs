
/*
 * Wraps the list of bundle overview rows shown by one report.
 */
namespace WSM.ViewModels.Reports;

public class BundleOverviewViewModel
{
    public List<BundleOverviewDto> Bundles { get; set; }
}
