namespace WSM.ViewModels.Workspaces;

public class CreateWorkSpaceImageViewModel
{
    public int DirectoryWorkSpaceId { get; set; }

    /// <summary>The image name; it may not contain white space.</summary>
    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>Set once the image creation has started.</summary>
    public string NewImageId { get; set; }

    public string Error { get; set; }
}
