
/*
 * Wraps the directory WorkSpaces listed by the orphaned report.
 */
namespace WSM.ViewModels.Reports;

public class OrphanedViewModel
{
    public List<DirectoryWorkspace> Workspaces { get; set; }
}
