/*
 * Holds a pool dashboard's optional date, its nullable current overview and discount percentage,
 * and its session logs, pool history and alert container.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.WorkspacesPools
{
    public class DashboardViewModel
    {
        public DateTime? Date { get; set; } = null;
        public WorkspacesPoolsOverview? CurrentData { get; set; }
        public decimal? DiscountPercentage { get; set; }
        public List<WorkspacePoolSessionInfo> SessionLogs { get; set; }
        public List<WorkSpacePoolHistory> PoolHistory { get; set; }
        
        public WorkSpacePoolsAlertContainer PoolAlerts { get; set; }
    }
}
