
/*
 * Form model for the email templates page. It holds template and reminder lists, the template
 * being edited, and the posted message, subject and reminder fields. Subject and Message are
 * Required, so model validation fails when either is empty. FrequencyDays and ReminderId are
 * nullable and may be left unset.
 */
namespace WSM.ViewModels.Resource;

using System.ComponentModel.DataAnnotations;

public class EmailTemplatesViewModel
{
    public List<EmailTemplate> Emails { get; set; }

    public List<EmailReminder> Reminders { get; set; }

    public EmailTemplate Email { get; set; }

    public bool IsValidAdmin { get; set; }

    public bool IsValidSysAdmin { get; set; }

    public string EmailTo { get; set; }

    [Required]
    public string Message { get; set; }

    [Required]
    public string Subject { get; set; }

    [Display(Name = "Disable Email")]
    public bool DisableEmail { get; set; }

    [Display(Name = "Automated Reminder")]
    public bool AutomatedReminder { get; set; }

    public bool EditReminder { get; set; }

    public int? FrequencyDays { get; set; }

    public int? ReminderId { get; set; }

}
