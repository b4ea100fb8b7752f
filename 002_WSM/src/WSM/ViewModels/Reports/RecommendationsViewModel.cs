
/*
 * Wraps the directory WorkSpaces listed by the recommendations view.
 */
namespace WSM.ViewModels.Reports;

public class RecommendationsViewModel
{
    public List<DirectoryWorkspace> DirectoryWorkspaces { get; set; }
}
