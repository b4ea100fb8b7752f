/*
 * Keeps dated snapshots of a WorkSpacePool's state and session counters, one row per capture, each
 * tied to its pool through PoolId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkSpacePoolHistory {
        /// <summary>
        /// Named Id, this property is the primary key by EF Core convention even without a Key
        /// attribute.
        /// </summary>
        public int Id { get; set; }

        public int PoolId { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// Date as "yyyy-MM-dd", the key history rows are grouped by per day. Computed in memory.
        /// </summary>
        [NotMapped]
        public string DateString => Date.ToString("yyyy-MM-dd");

        [StringLength(50)]
        public string State { get; set; }

        /// <summary>
        /// These seven counters have the same names and types as on WorkSpacePool, so a snapshot
        /// can copy them field by field.
        /// </summary>
        public int ActiveUserSessions { get; set; }
        public int ActualUserSessions { get; set; }
        public int AvailableUserSessions { get; set; }
        public int DesiredUserSessions { get; set; }
        public int DisconnectTimeoutInSeconds { get; set; }
        public int IdleDisconnectTimeoutInSeconds { get; set; }
        public int MaxUserDurationInSeconds { get; set; }

        // Navigation
        [ForeignKey(nameof(PoolId))]
        public virtual WorkSpacePool Pool { get; set; }
    }
}
