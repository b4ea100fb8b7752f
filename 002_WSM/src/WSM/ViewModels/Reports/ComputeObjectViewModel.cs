
/*
 * Wraps the list of computer objects for one report page.
 */
namespace WSM.ViewModels.Reports;

public class ComputeObjectViewModel
{
    public List<ComputerObject> ComputerObjects { get; set; }
}
