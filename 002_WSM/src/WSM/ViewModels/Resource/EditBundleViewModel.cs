
/*
 * Holds the bundle being edited, the selectable images and any error.
 */
namespace WSM.ViewModels.Resource;

public class EditBundleViewModel
{
    public Bundle Bundle { get; set; }

    public string Error { get; set; }

    public List<Image> Images { get; set; }
}
