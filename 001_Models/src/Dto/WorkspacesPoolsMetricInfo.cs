namespace Models.Dto
{
    /// <summary>
    /// Pool figures of the last 24 hours, as the pooled overview shows them.
    /// </summary>
    public class WorkspacesPoolsLast24HoursMetricInfo
    {
        /// <summary>
        /// One entry per pool (the environment), with its capacity figures.
        /// </summary>
        public List<PoolEnvironmentMetricInfo> EnvironmentMetricInfos { get; set; } = new List<PoolEnvironmentMetricInfo>();
        public List<PoolSessionMetric> TodayPoolSessions { get; set; } = new List<PoolSessionMetric>();
        public List<PoolSessionUsersCategory> PoolSessionTodayUsersCategory { get; set; } = new List<PoolSessionUsersCategory>();
        public List<EarlySessionEndedInfo> EarlySessionEnded { get; set; } = new List<EarlySessionEndedInfo>();
    }

    /// <summary>
    /// Pool figures of the last 30 days, as the pooled overview shows them.
    /// </summary>
    public class WorkspacesPoolsLast30DaysMetricInfo
    {
        /// <summary>
        /// One entry per day: MetricName is the date, Volume the sessions started that day.
        /// </summary>
        public List<PoolSessionMetric> Last30PoolSessions { get; set; } = new List<PoolSessionMetric>();
        public List<PoolSessionCategory> SessionCategories { get; set; } = new List<PoolSessionCategory>();
    }

    public class PoolEnvironmentMetricInfo
    {
        public string Title { get; set; }
        public List<PoolMetricItem> Items { get; set; } = new List<PoolMetricItem>();
    }

    public class PoolMetricItem
    {
        public string Name { get; set; }
        public string Result { get; set; }
    }

    public class PoolSessionMetric
    {
        public string MetricName { get; set; }
        public int Volume { get; set; }
    }

    /// <summary>
    /// Distinct pool users, in total and per category (the pool user's Function).
    /// </summary>
    public class PoolSessionUsersCategory
    {
        public int TotalUser { get; set; }
        public int TotalCoreUsers { get; set; }
        public int TotalPowerTestUsers { get; set; }
        public int TotalCoreTestUsers { get; set; }
    }

    /// <summary>
    /// Sessions that ended before their expiry, by who ended them and their last state. Hours is
    /// their mean duration.
    /// </summary>
    public class EarlySessionEndedInfo
    {
        public EarlySessionType Type { get; set; }
        public string Status { get; set; }
        public int Count { get; set; }
        public double Hours { get; set; }
    }

    /// <summary>
    /// Who ended a pool session early: the service (Amazon) or the user.
    /// </summary>
    public enum EarlySessionType
    {
        Amazon,
        User
    }

    public class PoolSessionCategory
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }
}
