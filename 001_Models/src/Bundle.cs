/*
 * Entity, marked IMustHaveTenant, recording one desktop bundle in an account and region: its ids,
 * compute type, storage sizes, owner, description and usage count, along with UpdateTime and the
 * optional LastUpdated.
 */
using Models.Tenancy;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class Bundle : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        [StringLength(20)]
        public string AccountId { get; set; }

        [StringLength(50)]
        public string BundleId { get; set; }

        /// <summary>
        /// Was a nullable string until the BundleByolFlagBool migration made it a bit column.
        /// </summary>
        public bool Byol { get; set; }

        [StringLength(50)]
        public string ComputeType { get; set; }

        [StringLength(500)]
        public string Description { get; set; }

        [StringLength(50)]
        public string ImageId { get; set; }

        public DateTime? LastUpdated { get; set; }

        [StringLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so a bundle can hold no count at all, which is distinct from zero in use.
        /// </summary>
        public int? NumberInUse { get; set; }

        [StringLength(50)]
        public string Owner { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        [StringLength(50)]
        public string RootStorage { get; set; }

        public string TenantId { get; set; }

        /// <summary>
        /// Non-nullable, so a row whose time is never set holds DateTime.MinValue, while
        /// LastUpdated can be null.
        /// </summary>
        public DateTime UpdateTime { get; set; }

        [StringLength(50)]
        public string UserStorage { get; set; }
    }
}
