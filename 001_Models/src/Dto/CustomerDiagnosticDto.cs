namespace Models.Dto
{
    /// <summary>
    /// The hourly health summary a portal posts to the licensing server
    /// (/api/diagnostic/CustomerDiagnostic). Counts cover the last hour unless said otherwise.
    /// </summary>
    public class CustomerDiagnosticDto
    {
        /// <summary>The portal configuration's Id.</summary>
        public string LicenseId { get; set; }

        public int AnomalyAlerts { get; set; }

        /// <summary>Portal tasks updated in the hour.</summary>
        public int PortalTasks { get; set; }

        public int AuditEvents { get; set; }

        public int InfoEvents { get; set; }

        public int WarningEvents { get; set; }

        public int ErrorEvents { get; set; }

        /// <summary>Sum of the log rows' repeat counts.</summary>
        public int RepeatCount { get; set; }

        /// <summary>Background jobs waiting in every queue now.</summary>
        public int EnqueuedCount { get; set; }

        public int FailedCount { get; set; }

        /// <summary>Directories whose Active Directory check failed.</summary>
        public int ConfigurationStatusFailures { get; set; }
    }
}
