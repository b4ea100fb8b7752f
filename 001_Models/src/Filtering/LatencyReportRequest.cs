namespace Models.Filtering
{
    /// <summary>
    /// Filters, sorting and paging of the latency report; it is also the report page's model,
    /// which carries the regions and accounts to choose from. Skip and Take page the rows, and Take
    /// must be positive.
    /// </summary>
    public class LatencyReportRequest
    {
        public string Username { get; set; }

        public List<Region> Regions { get; set; }

        public List<AWSAccount> Accounts { get; set; }

        public LatencyReportFilterRequest Filter { get; set; } = new LatencyReportFilterRequest();

        /// <summary>
        /// Case-insensitive text matched against directory, user, workspace, ideal region, error and
        /// last switch source.
        /// </summary>
        public string Keyword { get; set; }

        /// <summary>
        /// Null does not filter.
        /// </summary>
        public bool? EnabledMode { get; set; }

        /// <summary>
        /// Always filters, so false lists only the rows where out-of-hours switching is off.
        /// </summary>
        public bool OutOfHoursEnabled { get; set; }

        /// <summary>
        /// "primary_latency" or "latency_overhead"; anything else sorts by latency overhead.
        /// </summary>
        public string SortBy { get; set; }

        public bool Descending { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }
    }
}
