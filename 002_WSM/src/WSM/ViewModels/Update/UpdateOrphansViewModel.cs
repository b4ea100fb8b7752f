
/*
 * Holds directory WorkSpaces to update, with admin, MMR, and username and display-name visibility
 * flags.
 */
namespace WSM.ViewModels.Update;

public class UpdateOrphansViewModel
{
    public List<DirectoryWorkspace> WorkSpaces { get; set; }

    public bool IsValidAdmin { get; set; }

    public bool MMR { get; set; }

    public bool ShowUsername { get; set; }

    public bool ShowDisplayName { get; set; }
}
