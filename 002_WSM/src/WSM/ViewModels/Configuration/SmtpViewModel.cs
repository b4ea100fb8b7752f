namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The mail section of the settings page: the SMTP server and account, and the password expiry
    /// reminders.
    /// </summary>
    public class SmtpViewModel
    {
        public string SMTPServer { get; set; }
        public int? SMTPPort { get; set; }
        public bool SMTPTLS { get; set; }
        public string SMTPUser { get; set; }
        public string SMTPPassword { get; set; }
        public string FromEmail { get; set; }
        public bool PasswordExpiryEmails { get; set; }
        public int? PasswordExpiryDays { get; set; }
        public string AlternateEmail { get; set; }
        public bool GetAlterateEmailFromAD { get; set; }
        public string AlternateEmailAdAttribute { get; set; }

        /// <summary>
        /// Hours between updates (CustomSettings.UpdateFrequency).
        /// </summary>
        public int UpdateFrequency { get; set; }
        public bool EnableEmailReminders { get; set; }
    }
}
