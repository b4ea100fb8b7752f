/*
 * Wraps a list of WorkSpacePoolHistory records for a usage block view.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.WorkspacesPools
{
    public class ViewUsageBlockViewModel
    {
        public List<WorkSpacePoolHistory> PoolHistory { get; set; }
    }
}
