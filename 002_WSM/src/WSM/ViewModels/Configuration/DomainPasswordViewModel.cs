using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// One domain's custom password page and e-mail texts, with every policy listed beside it. Id is
    /// null for a new entry.
    /// </summary>
    public class DomainPasswordViewModel
    {
        public int? Id { get; set; }
        public bool NewEntry { get; set; }
        public string Domain { get; set; }
        public string Subject { get; set; }
        public string EmailText { get; set; }
        public string PageTital { get; set; }
        public string PasswordText { get; set; }
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public string ButtonText { get; set; }
        public string LowerCase { get; set; }
        public string UpperCase { get; set; }
        public string Number { get; set; }
        public string SpecialChar { get; set; }
        public string PasswordLengthText { get; set; }
        public int? PasswordLength { get; set; }
        public string InstructionText { get; set; }
        public List<CustomPassword> CustomPasswords { get; set; }
    }
}
