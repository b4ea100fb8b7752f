/*
 * Records one user session on a WorkSpace pool: account, region, instance, computer, start, expiry
 * and end times, duration and connection state. Each session is linked to its pool and may also be
 * linked to a price row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkspacePoolSessionInfo {
        [Key]
        public int Id { get; set; }
        public string Account { get; set; }
        public string Region { get; set; }
        public string SessionId { get; set; }
        /// <summary>
        /// PoolId is a required foreign key to the pool row's integer Id, while AwsPoolId is a
        /// separate string.
        /// </summary>
        public int PoolId { get; set; }
        /// <summary>
        /// It is nullable, so a session may have no WorkSpacePrice, which leaves Price null.
        /// </summary>
        public int? WorkspacePriceId { get; set; }
        public string AwsPoolId { get; set; }
        public string InstanceId { get; set; }
        /// <summary>
        /// Name of the computer (instance) the session ran on.
        /// </summary>
        [StringLength(100)]
        public string ComputerName { get; set; }
        public string UserId { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime ExpirationTime { get; set; }
        public DateTime? SessionEndedTime { get; set; }
        public double DurationHours { get; set; }
        public string ConnectionState { get; set; }

        [ForeignKey("PoolId")]
        public virtual WorkSpacePool Pool { get; set; }

        [ForeignKey("WorkspacePriceId")]
        public virtual WorkSpacePrice Price { get; set; }
    }
}
