namespace Models.Dto
{
    /// <summary>
    /// Health of the application database. Status is "Healthy", "Degraded" or "Unhealthy", and
    /// Issues says why. A value left null could not be read.
    /// </summary>
    public sealed class DatabaseHealthReport
    {
        public string DatabaseName { get; set; }
        public bool CanConnect { get; set; }
        public bool CanQuery { get; set; }
        public string Status { get; set; }
        public List<string> Issues { get; set; } = new();

        public string? State { get; set; }
        public string? RecoveryModel { get; set; }
        public string? LogReuseWait { get; set; }

        public decimal? LogUsedPercent { get; set; }
        public decimal? LogTotalMb { get; set; }

        public decimal? DataAllocatedMb { get; set; }
        public decimal? DataUsedMb { get; set; }
        public decimal? DataFreeMb { get; set; }
        public decimal? DataUsedPercent { get; set; }

        public int? BlockedRequestCount { get; set; }
        public int? BlockingSessionCount { get; set; }
        public int? MaxWaitSeconds { get; set; }
        public bool? HasLockWaits { get; set; }

        /// <summary>
        /// Null when no RDS instance is configured or its details could not be read.
        /// </summary>
        public RdsStorageHealthDto? RdsStorage { get; set; }
        public List<RdsRecentEventDto>? RdsRecentEvents { get; set; }
    }
}
