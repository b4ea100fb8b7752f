/*
 * Attaches a tag to a PortalTask through TaskId. The tag's name and value are copied as plain
 * strings, with the same 50 and 150 limits as TagName.Name and TagValue.Value.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class TaskTag : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        public int TaskId { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string TagName { get; set; }

        [StringLength(150, ErrorMessage = "Description Max Length is 150")]
        public string TagValue { get; set; }
        public string TenantId { get; set; }

        [ForeignKey("TaskId")]
        public virtual PortalTask Task { get; set; }
    }
}
