/*
 * Entity, marked IMustHaveTenant, for one logged event. It records when the event happened and who
 * caused it, its name, numeric type and message, the user and workspace it concerns, and flags for
 * needing action and being archived.
 */
using Models.Tenancy;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class EventLog : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        public bool ActionRequired { get; set; }

        public bool Archived { get; set; }

        [StringLength(100)]
        public string EventBy { get; set; }

        public DateTime EventDateTime { get; set; }

        [StringLength(200)]
        public string EventName { get; set; }

        public int EventType { get; set; }

        public string Message { get; set; }

        public string TenantId { get; set; }

        [StringLength(100)]
        public string Username { get; set; }

        [StringLength(100)]
        public string WorkSpace { get; set; }
    }
}
