
/*
 * Carries directories, their graphs and an MMR flag to the directories view.
 */
namespace WSM.ViewModels.Resource;

public class DirectoriesViewModel
{
    public bool MMR { get; set; }

    public List<Models.Directory> Directories { get; set; }

    public List<DirectoryGraph> DirectoryGraphs { get; set; }
}
