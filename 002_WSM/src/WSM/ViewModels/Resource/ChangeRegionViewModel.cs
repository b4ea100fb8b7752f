
/*
 * Carries one region, an MRR flag and an error message for the change-region view.
 */
namespace WSM.ViewModels.Resource;

public class ChangeRegionViewModel
{
    public Region Region { get; set; }

    public bool MRR { get; set; }

    public string Error { get; set; }
}
