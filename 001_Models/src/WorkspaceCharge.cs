/*
 * Holds charge rates for a bundle in a region: monthly, initial and hourly amounts, each stored
 * with 18 digits and 2 decimal places, plus an optional usage threshold.
 */
using Microsoft.EntityFrameworkCore;
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkspaceCharge : IMustHaveTenant {
        [Key]
        public int ChargeeId { get; set; }
        public string Region { get; set; }
        public string Bundle { get; set; }
        public string Root { get; set; }
        public string User { get; set; }

        [Precision(18, 2)]
        public decimal Monthly { get; set; }

        [Precision(18, 2)]
        public decimal Initial { get; set; }

        [Precision(18, 2)]
        public decimal Hourly { get; set; }
        /// <summary>
        /// It is nullable, so a rate row may have no threshold at all.
        /// </summary>
        public int? UsageThreshold { get; set; }

        public string TenantId { get; set; }
    }
}
