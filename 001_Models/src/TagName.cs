/*
 * Describes a tag name of at most 50 characters, with flags for fixed values and column display;
 * nullable warnings are off here.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class TagName {
        [Key]
        public int Id { get; set; }

        [StringLength(50, ErrorMessage = "Max Length is 50")]
        [Display(Name = "Tag Name")]
        public string Name { get; set; }

        [Display(Name = "Fixed Tag Values")]
        public bool FixedValues { get; set; }

        public bool ShowColumn { get; set; }
    }
}
