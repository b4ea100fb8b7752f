namespace Models.Dto
{
    /// <summary>
    /// Pool session usage. Callers fill different parts of it: per user and pool with prices, per
    /// day with session counts and durations in hours, or per session with compute and storage
    /// costs.
    /// </summary>
    public class WorkSpacePoolUserSessionUsuage
    {
        public string UserId { get; set; }
        public string PoolId { get; set; }
        public double TotalDuration { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal RdsPrice { get; set; }

        /// <summary>
        /// The day as "yyyy-MM-dd".
        /// </summary>
        public string Date { get; set; }
        public int Sessions { get; set; }
        public double MaxDuration { get; set; }
        public double AverageDuration { get; set; }

        public string Username { get; set; }
        public string ComputerName { get; set; }
        public string InstanceId { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
        public string WorkingType { get; set; }
        public int ComputeHours { get; set; }
        public decimal AvgHourlyPrice { get; set; }
        public decimal ComputeCost { get; set; }
        public int UserStorageHours { get; set; }
        public int RootStorageHours { get; set; }
        public decimal StorageCost { get; set; }
        public List<AppStreamBundle> Bundles { get; set; }
    }
}
