/*
 * Entity, marked IMustHaveTenant, holding the text of one named email: subject, page title, up to
 * four paragraphs, button text and password-related text fields. It also has flags for automated
 * reminders and for disabling the email.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class EmailTemplate : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// None of the text fields has a length limit, so each maps to an unbounded column.
        /// </summary>
        public bool AutomatedReminder { get; set; }

        public string ButtonText { get; set; }

        public string ConfirmPassword { get; set; }

        public string CurrentPassword { get; set; }

        public bool DisableEmail { get; set; }

        public string Email { get; set; }

        public string NewPassword { get; set; }

        public string PageTital { get; set; }

        public string Paragraph1 { get; set; }

        public string Paragraph2 { get; set; }

        public string Paragraph3 { get; set; }

        public string Paragraph4 { get; set; }

        public string PasswordText { get; set; }

        public string Subject { get; set; }

        public string TemplateName { get; set; }

        public string TenantId { get; set; }
    }
}
