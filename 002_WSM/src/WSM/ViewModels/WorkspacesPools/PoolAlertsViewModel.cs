/*
 * Pairs one WorkSpacePool with its alert container for an alerts view.
 */
using Models.Dto;

namespace WSM.ViewModels.WorkspacesPools
{
    public class PoolAlertsViewModel
    {
        public Models.WorkSpacePool Pool { get; set; }
        public WorkSpacePoolsAlertContainer Alerts { get; set; } 
    }
}
