/*
 * Prices an instance type in a region per user and per hour, each with 18 digits and 2 decimals;
 * portals link to it through InstancePriceId.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class WorkspacesWebInstancePrice {
        [Key]
        public int Id { get; set; }
        public string Region { get; set; }
        public string InstanceType { get; set; }

        [Precision(18, 2)]
        public decimal PriceUser { get; set; }

        [Precision(18, 2)]
        public decimal PriceHour { get; set; }
    }
}
