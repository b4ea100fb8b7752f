/*
 * Entity, marked IMustHaveTenant, holding one name/value tag of an AutoProvision profile.
 * ProfileId is the foreign key behind APProfile, and each text part is up to 50 characters.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class AutoProvisionTag : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        [StringLength(50)]
        public string TagName { get; set; }

        [StringLength(50)]
        public string TagValue { get; set; }

        public string TenantId { get; set; }

        [ForeignKey("ProfileId")]
        public virtual AutoProvision APProfile { get; set; }
    }
}
