
/*
 * Holds the directory being edited, a directory list and any error message.
 */
namespace WSM.ViewModels.Resource;

public class EditDirectoryAliasViewModel
{
    public Models.Directory Directory { get; set; }

    public string Error { get; set; }

    public List<Models.Directory> Directories { get; set; }
}
