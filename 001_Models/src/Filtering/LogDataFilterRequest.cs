namespace Models.Filtering
{
    public class LogDataFilterRequest
    {
        /// <summary>
        /// Whole days: only the dates of FromDate and ToDate are compared, both inclusive.
        /// </summary>
        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        public string Search { get; set; }

        /// <summary>
        /// Matched against the log's EventBy.
        /// </summary>
        public string Username { get; set; }

        public string EventType { get; set; }

        /// <summary>
        /// Null lists the Debug, Trace and Information rows.
        /// </summary>
        public LoggingSeverity? LogType { get; set; }

        public string Sort { get; set; }

        public string SortDir { get; set; }
    }
}
