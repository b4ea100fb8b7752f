/*
 * Stores one named option string for a tenant, tied to Tenant by TenantId; nothing here stops one
 * tenant having two rows with the same ConfigName.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class TenantConfigOption : IMustHaveTenant {
        [Key]
        public int Id { get; set; }
        public string TenantId { get; set; }
        public string ConfigName { get; set; }
        public string ConfigOption { get; set; }

        [ForeignKey("TenantId")]
        public virtual Tenant Tenant { get; set; }
    }
}
