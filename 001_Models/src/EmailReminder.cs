using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    /// <summary>
    /// A reminder sent to workspaces unused for FrequencyDays days, with its own subject and body
    /// over the EmailTemplate it was made from.
    /// </summary>
    public class EmailReminder {
        [Key]
        public int Id { get; set; }

        public string TemplateName { get; set; }

        public int? FrequencyDays { get; set; }

        public string Subject { get; set; }

        public string Email { get; set; }

        public int EmailTemplateId { get; set; }

        [ForeignKey("EmailTemplateId")]
        public virtual EmailTemplate EmailTemplate { get; set; }
    }
}
