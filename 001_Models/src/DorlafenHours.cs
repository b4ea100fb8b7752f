/*
 * Entity for one workspace's billable hours and session count on a Date, with its account, region,
 * bundle, directory and running Mode. WorkSpaceDirectoryId is an optional int with no ForeignKey
 * attribute.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class DorlafenHours {
        [Key]
        public int Id { get; set; }

        [StringLength(25)]
        public string AccountId { get; set; }

        public int BillableHours { get; set; }

        [StringLength(50)]
        public string Bundle { get; set; }

        public DateTime Date { get; set; }

        [StringLength(50)]
        public string Directory { get; set; }

        [StringLength(250)]
        public string Mode { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        public int Sessions { get; set; }

        public int? WorkSpaceDirectoryId { get; set; }

        [StringLength(50)]
        public string WorkspaceID { get; set; }
    }
}
