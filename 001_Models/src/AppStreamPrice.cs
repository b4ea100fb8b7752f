using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// One price dimension from the AWS price list for AppStream: a product (Sku), a rate code and
    /// the region it applies to.
    /// </summary>
    public class AppStreamPrice {
        [Key]
        public int Id { get; set; }

        public string Sku { get; set; }

        public string RateCode { get; set; }

        public string Region { get; set; }

        public string Description { get; set; }

        public string InstanceType { get; set; }

        public string UsageType { get; set; }

        public string Unit { get; set; }

        public string Operation { get; set; }

        public string LicenseModel { get; set; }

        public string FleetType { get; set; }

        public string PreInstalledApps { get; set; }

        public string TermType { get; set; }

        [Precision(14, 5)]
        public decimal PricePerUnitUsd { get; set; }

        public DateTime EffectiveDate { get; set; }
    }
}
