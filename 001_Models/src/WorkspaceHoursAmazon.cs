/*
 * Records the billable hours fetched for one WorkSpace, with its account, region, directory,
 * bundle, running mode before and after, and the resulting costs.
 */
using Microsoft.EntityFrameworkCore;
using Models.Tenancy;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// The composite index on WorkspaceId and WorkSpaceDirectoryId serves lookups by workspace,
    /// either alone or together with its directory.
    /// </summary>
    [Index(nameof(WorkspaceId), nameof(WorkSpaceDirectoryId), Name = "IX_WorkSpId")]
    public class WorkspaceHoursAmazon : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string WorkspaceId { get; set; }
        public DateTime DateFetched { get; set; }
        public int BillableHours { get; set; }
        public int? WorkSpaceDirectoryId { get; set; }
        /// <summary>
        /// Unlike WorkspaceCharge.UsageThreshold, this one is not nullable, so a missing threshold
        /// has to become a number before it is stored here.
        /// </summary>
        public int UsageThreshold { get; set; }

        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string ChangeReported { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string BundleType { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string InitialMode { get; set; }

        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string AccountId { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string NewMode { get; set; }
        /// <summary>
        /// The four cost fields are nullable and carry no Precision attribute, so their scale comes
        /// from the provider's default decimal mapping.
        /// </summary>
        public decimal? InitialCost { get; set; }
        public decimal? HourlyCost { get; set; }
        public decimal? MonthlyCost { get; set; }
        public decimal? TotalCost { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string Region { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string Directory { get; set; }
        public bool DorlafenCostOptimizer { get; set; }
        public string TenantId { get; set; }
    }
}
