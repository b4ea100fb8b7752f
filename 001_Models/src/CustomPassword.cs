/*
 * Stores, one row per record, the editable texts for a password page and its email, keyed by
 * Domain and scoped by TenantId, plus one numeric length setting. The string properties carry only
 * Display names used as form labels, so none of them is required or length-limited by data
 * annotations.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;

namespace Models
{
    public class CustomPassword : IMustHaveTenant
    {
        [Key]
        public int Id { get; set; }
        public string Domain { get; set; }
        [Display(Name = "Password Text")]
        public string PasswordText { get; set; }
        [Display(Name = "Email Text")]
        public string EmailText { get; set; }
        [Display(Name = "Email Subject")]
        public string Subject { get; set; }
        [Display(Name = "Page Title")]
        public string PageTital { get; set; }
        [Display(Name = "Current Password")]
        public string CurrentPassword { get; set; }
        [Display(Name = "New Password")]
        public string NewPassword { get; set; }
        [Display(Name = "Confirm Password")]
        public string ConfirmPassword { get; set; }
        [Display(Name = "Button Text")]
        public string ButtonText { get; set; }
        [Display(Name = "Lower Case Text")]
        public string LowerCase { get; set; }
        [Display(Name = "Upper Case Text")]
        public string UpperCase { get; set; }
        [Display(Name = "Number Text")]
        public string Number { get; set; }
        [Display(Name = "Special Char Text")]
        public string SpecialChar { get; set; }
        [Display(Name = "Password Length Text")]
        public string PasswordLengthText { get; set; }
        [Display(Name = "Password Length")]
        public int? PasswordLength { get; set; }
        [Display(Name = "Instruction Text")]
        public string InstructionText { get; set; }
        /// <summary>
        /// Plain string with no Required or length attribute; its value ties the row to one tenant.
        /// </summary>
        public string TenantId { get; set; }
    }
}
