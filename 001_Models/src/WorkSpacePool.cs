using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class WorkSpacePool {
        [Key]
        public int Id { get; set; }

        [StringLength(50)]
        public string Account { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        [StringLength(200)]
        public string PoolName { get; set; }

        /// <summary>
        /// Text pool identifier, distinct from the int key Id. WorkspacePoolSessionInfo.PoolId
        /// points at Id, while WorkspacePoolSessionPeak.PoolId holds this string.
        /// </summary>
        [StringLength(50)]
        public string PoolId { get; set; }

        [StringLength(200)]
        public string PoolArn { get; set; }

        [StringLength(50)]
        public string BundleId { get; set; }

        [StringLength(50)]
        public string DirectoryId { get; set; }

        [StringLength(50)]
        public string State { get; set; }

        [StringLength(200)]
        public string Description { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime LastUpdated { get; set; }

        public int ActiveUserSessions { get; set; }
        public int ActualUserSessions { get; set; }
        public int AvailableUserSessions { get; set; }
        public int DesiredUserSessions { get; set; }
        /// <summary>
        /// The timeout and duration values are whole seconds, as their names state.
        /// </summary>
        public int DisconnectTimeoutInSeconds { get; set; }
        public int IdleDisconnectTimeoutInSeconds { get; set; }
        public int MaxUserDurationInSeconds { get; set; }

        /// <summary>
        /// The AppStream fleet whose primary program the pool serves; null when none.
        /// </summary>
        [StringLength(200)]
        public string FleetName { get; set; }

        /// <summary>
        /// When the pool was taken out of service; null while it is in use.
        /// </summary>
        public DateTime? Decommissiontime { get; set; }

        /// <summary>
        /// Inverse of WorkspacePoolSessionInfo.Pool.
        /// </summary>
        public virtual ICollection<WorkspacePoolSessionInfo> Sessions { get; set; }

        /// <summary>
        /// The pool's tags. Inverse of WorkSpacePoolTag.Pool.
        /// </summary>
        public virtual ICollection<WorkSpacePoolTag> Tag { get; set; }
    }
}
