/*
 * Holds one value, up to 150 characters, for a tag name, and links it to its TagName row through
 * TagNameId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class TagValue {
        [Key]
        public int Id { get; set; }

        public int TagNameId { get; set; }

        [StringLength(150, ErrorMessage = "Max Length is 150")]
        public string Value { get; set; }

        [ForeignKey("TagNameId")]
        public virtual TagName TagName { get; set; }
    }
}
