/*
 * Stores a user's choice of 21 dashboard tiles as one boolean each, keyed by an integer Id, with
 * the owner held in the string UserId.
 */
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class UserTileConfiguration {
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// Nothing in this class makes UserId unique. Every tile flag starts false on a new
        /// instance, so each tile is off until it is set.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        ///     Dashboard Tile Configuration
        /// </summary>
        public bool UnHealthy { get; set; }
        public bool Healthy { get; set; }
        public bool Stopped { get; set; }
        public bool Unused { get; set; }
        public bool AlwaysOn { get; set; }
        public bool AutoStop { get; set; }
        public bool StandbyWorkSpaces { get; set; }
        public bool Connected { get; set; }
        public bool Disconnects { get; set; }
        public bool NoEmail { get; set; }
        public bool Licenses { get; set; }
        public bool DisabledUser { get; set; }
        public bool Orphaned { get; set; }
        public bool AvailableIPs { get; set; }
        public bool OutStandingTasks { get; set; }
        public bool RateExceptions { get; set; }
        public bool Recommendations { get; set; }
        public bool WorkspacesLowVolume { get; set; }
        public bool QuotaLimits { get; set; }
        public bool Anomalies { get; set; }
        public bool HangfireHealth { get; set; }
    }
}
