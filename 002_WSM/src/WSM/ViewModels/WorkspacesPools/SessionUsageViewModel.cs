/*
 * Collects session usage for one pool on an optional date: per-user usage, stopped instance hours
 * keyed by DateTime, pool history, custom settings, an optional discount percentage and the pool
 * itself.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.WorkspacesPools
{
    public class SessionUsageViewModel
    {
        public DateTime? Date { get; set; }
        public int Id { get; set; }
        public decimal? DiscountPercentage { get; set; }
        public CustomSettings CustomSettings { get; set; }
        public List<WorkSpacePoolUserSessionUsuage> PoolUsage { get; set; }
        public Dictionary<DateTime, int> StoppedInstanceHours { get; set; }
        public WorkspacePoolDto Pool { get; set; }
        public List<WorkSpacePoolHistory> PoolHistory { get; set; }
    }
}
