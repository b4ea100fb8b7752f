
/*
 * Holds an image list, a selected image, an image to copy, a destination region and region
 * choices.
 */
namespace WSM.ViewModels.Resource;

public class ImagesViewModel
{
    public List<Image> Images { get; set; }

    public Image Image { get; set; }

    public Image CopyImage { get; set; }

    public string DestinationRegion { get; set; }

    public List<string> Regions { get; set; }
}
