
/*
 * Carries the directory list for the cost optimiser issues view.
 */
namespace WSM.ViewModels.Reports;

public class CostOptimizerIssuesViewModel
{
    public List<Models.Directory> InvalidCoDirectories { get; set; }
}
