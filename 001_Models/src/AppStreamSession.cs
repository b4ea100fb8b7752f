/*
 * Entity for one streaming session: its account, region, fleet, stack, instance and user, and its
 * start, expiry and end times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class AppStreamSession {
        [Key]
        public int Id { get; set; }

        public string Account { get; set; }

        public string Region { get; set; }

        public string SessionId { get; set; }

        public string FleetName { get; set; }

        public string StackName { get; set; }

        public string InstanceType { get; set; }

        public string InstanceId { get; set; }

        public string ImageName { get; set; }

        public string UserId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime ExpirationTime { get; set; }

        /// <summary>
        /// Null while the session is open.
        /// </summary>
        public DateTime? SessionEndedTime { get; set; }

        /// <summary>
        /// Stored as a plain value beside the times; nothing here derives it from StartTime and
        /// SessionEndedTime.
        /// </summary>
        public double DurationHours { get; set; }

        public string ConnectionState { get; set; }

        public DateTime CreationDate { get; set; }

        public bool IsRds { get; set; }

        /// <summary>
        /// Nullable, so a session can exist with no price row; when it is set, Price navigates to
        /// the AppStreamPrice with that id.
        /// </summary>
        public int? PriceId { get; set; }

        [ForeignKey("PriceId")]
        public virtual AppStreamPrice Price { get; set; }
    }
}
