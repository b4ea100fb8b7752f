using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class WorkSpacePrice {
        [Key]
        public int Id { get; set; }

        [StringLength(500)]
        public string Sku { get; set; }

        [StringLength(200)]
        public string Description { get; set; }

        /// <summary>
        /// Doubles, so compare them with a tolerance, not exact equality.
        /// </summary>
        public double Memory { get; set; }
        public double Cpu { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        [StringLength(100)]
        public string OperatingSystem { get; set; }

        [StringLength(100)]
        public string BundleName { get; set; }

        [StringLength(100)]
        public string UsageType { get; set; }

        public bool Byol { get; set; }

        [StringLength(100)]
        public string Unit { get; set; }

        /// <summary>
        /// Nine integer digits and five decimals, so a rate like 0.00125 is kept exactly.
        /// </summary>
        [Precision(14, 5)]
        public decimal PricePerUnit { get; set; }

        public DateTime EffectiveDate { get; set; }

        /// <summary>
        /// The bundle ("wsb-…") a per-bundle fee such as "User Fee" or "Stopped Instance" applies
        /// to; null for rows that are not per bundle.
        /// </summary>
        [StringLength(50)]
        public string BundleId { get; set; }

        /// <summary>
        /// Year and Month of a monthly pool price row, with its hourly compute rate and its
        /// storage rates (per 10 GB home drive, per 80 GB root volume).
        /// </summary>
        public int Year { get; set; }
        public int Month { get; set; }

        [Precision(14, 5)]
        public decimal PricePerHour { get; set; }

        [Precision(14, 5)]
        public decimal PricePerHomeDrive10Gb { get; set; }

        [Precision(14, 5)]
        public decimal PricePerRootVolume80Gb { get; set; }
    }
}
