/*
 * Wraps the directory responses listed on the status directories view.
 */
using Models.Status;

namespace WSM.ViewModels.Status;

public class DirectoriesViewModel
{
    public List<DirectoryResponse> AwsDirectories { get; set; }
}
