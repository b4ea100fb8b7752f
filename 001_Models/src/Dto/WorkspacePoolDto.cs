/*
 * Transfer object for one pool: its ids, account, region, state and bundle, four session counts,
 * and cost, hour and count totals. Money is decimal while the hour and count totals are double, so
 * combining them needs an explicit conversion.
 */
namespace Models.Dto
{
    /// <summary>
    /// A pool with its session counts and, for one month, its costs and daily history.
    /// </summary>
    public class WorkspacePoolDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PoolName { get; set; }
        public string PoolId { get; set; }
        public string Account { get; set; }
        public string Region { get; set; }
        public string State { get; set; }
        public string BundleId { get; set; }
        public int ActiveUserSessions { get; set; }
        public int ActualUserSessions { get; set; }
        public int AvailableUserSessions { get; set; }
        public int DesiredUserSessions { get; set; }
        public decimal HourlyCostTotal { get; set; }
        public double RdsCountTotal { get; set; }
        public double UserHoursTotal { get; set; }
        public double MonthHoursTotal { get; set; }
        public decimal RdsPrice { get; set; }
        public decimal StoppedInstancePrice { get; set; }
        public decimal StoppedInstanceCostTotal { get; set; }
        /// <summary>
        /// Holds WorkSpacePoolHistory rows; it stays null unless filled, since nothing here
        /// initialises it.
        /// </summary>
        public List<WorkSpacePoolHistory> WorkSpaceHistory { get; set; }
    }
}
