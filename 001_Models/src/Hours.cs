/*
 * Entity for one workspace's billable hours as fetched on DateFetched. It records the account,
 * region, bundle type and directory, the running mode before and after a change, the costs
 * involved and a UsageThreshold.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class Hours {
        [Key]
        public int Id { get; set; }

        [StringLength(25)]
        public string AccountId { get; set; }

        public int BillableHours { get; set; }

        [StringLength(50)]
        public string BundleType { get; set; }

        [StringLength(250)]
        public string ChangeReported { get; set; }

        public DateTime DateFetched { get; set; }

        [StringLength(50)]
        public string Directory { get; set; }

        public bool DorlafenCostOptimiser { get; set; }

        /// <summary>
        /// The five money amounts are nullable and kept to 2 decimal places, so a row can hold
        /// hours without any cost.
        /// </summary>
        [Precision(18, 2)]
        public decimal? HourlyCost { get; set; }

        [Precision(18, 2)]
        public decimal? InitialCost { get; set; }

        [StringLength(50)]
        public string InitialMode { get; set; }

        [Precision(18, 2)]
        public decimal? MonthlyCost { get; set; }

        [StringLength(50)]
        public string NewMode { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        [Precision(18, 2)]
        public decimal? Saving { get; set; }

        [Precision(18, 2)]
        public decimal? TotalCost { get; set; }

        public int UsageThreshold { get; set; }

        /// <summary>
        /// Optional int with no ForeignKey attribute, so nothing here links it to a directory row.
        /// </summary>
        public int? WorkSpaceDirectoryId { get; set; }

        [StringLength(50)]
        public string WorkspaceID { get; set; }
    }
}
