
/*
 * Holds the image to copy, the new image ID, the destination region and any error.
 */
namespace WSM.ViewModels.Resource;

public class CopyImageViewModel
{
    public Image CopyImage { get; set; }

    public string NewImageId { get; set; }

    public string DestinationRegion { get; set; }

    public string Error { get; set; }
}
