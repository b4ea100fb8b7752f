/*
 * Logs a WorkSpace provisioning event for a user, scoped by tenant, with the log date, separate
 * Year and Month columns, creation and deletion flags and a WorkspaceHistoryAction.
 */
using Models.Enums;
using Models.Tenancy;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class WorkspaceProvisionLog : IMustHaveTenant {
        [Key]
        public int Id { get; set; }
        public DateTime LogDate { get; set; }
        /// <summary>
        /// Year and Month are stored apart from LogDate, and nothing here keeps them in step with
        /// it.
        /// </summary>
        public int Year { get; set; }
        public int Month { get; set; }

        [StringLength(100, ErrorMessage = "Description Max Length is 100")]
        public string Username { get; set; }

        [StringLength(25, ErrorMessage = "Description WorkSpaceId Length is 25")]
        public string WorkspaceId { get; set; }
        public bool Creation { get; set; }
        public bool Deletion { get; set; }
        public WorkspaceHistoryAction Action { get; set; }
        public string TenantId { get; set; }
    }
}
