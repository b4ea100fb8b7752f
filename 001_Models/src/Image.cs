/*
 * Entity, marked IMustHaveTenant, for one image in an account and region: its ids, name, operating
 * system, tenancy, state, error details and whether an update is available.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class Image : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        [StringLength(20)]
        public string Account { get; set; }

        [StringLength(256)]
        public string Description { get; set; }

        [StringLength(256)]
        public string ErrorCode { get; set; }

        [StringLength(256)]
        public string ErrorMessage { get; set; }

        [StringLength(256)]
        public string ImageId { get; set; }

        /// <summary>
        /// The only Required field here, so its column is non-nullable and saving a null Name
        /// fails.
        /// </summary>
        [Required]
        [StringLength(256)]
        public string Name { get; set; }

        [StringLength(256)]
        public string OperatingSystem { get; set; }

        [StringLength(30)]
        public string Region { get; set; }

        [StringLength(256)]
        public string RequiredTenancy { get; set; }

        [StringLength(256)]
        public string State { get; set; }

        public string TenantId { get; set; }

        public bool UpdateAvailable { get; set; }

        public string Updates { get; set; }
    }
}
