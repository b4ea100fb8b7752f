/*
 * Sends three kinds of email for the workspace portal: a daily activity report mailed directly
 * over SMTP with an Excel attachment, a templated "WorkSpaceCreated" notice, and templated
 * "UnusedReminder" messages. Each public method opens its own short-lived WsmContext from the
 * factory and reads configuration or workspace rows. The templated paths fill a
 * TemplatedCommunicationRequest through the core service's PopulateEmailTemplateVariables and pass
 * it to the communication service. Errors are recorded through the logging service, and the
 * activity report also writes them to the core service's file log.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Requests;
using Utilities;

namespace Services.AmazonWsm;

public class AmazonWorkspaceCommunicationService(
    IDbContextFactory<WsmContext> contextFactory,
    IAmazonCoreService amazonCoreService,
    ILoggingService loggingService,
    ICommunicationService communicationService) : IAmazonWorkspaceCommunicationService
{
    private readonly IAmazonCoreService _amazonCoreService = amazonCoreService;
    private readonly ICommunicationService _communicationService = communicationService;
    private readonly IDbContextFactory<WsmContext> _contextFactory = contextFactory;
    private readonly ILoggingService _loggingService = loggingService;

    public async Task SendActivityLog()
    {
        try
        {
            // The context is disposed when the try block ends, before any catch runs.
            await using var db = _contextFactory.CreateDbContext();
            var configuration = db.PortalConfiguration.FirstOrDefault();
            // If there is no configuration row, this access throws, and the outer catch logs that
            // exception instead of sending anything.
            if (configuration.ActivityReporting)
            {
                // Throwing here skips the send and goes to the outer catch, so the message is both
                // error-logged and written to file.
                if (string.IsNullOrEmpty(configuration.ReportEmail))
                    throw new Exception("Reporting email is missing");
                // Together with the next line this selects the whole previous calendar day, from
                // 00:00:00 yesterday to 23:59:59 yesterday, whatever time of day the method runs.
                var yesterday = DateTime.Today.AddDays(-1);
                var today = DateTime.Today.AddSeconds(-1);
                // Rows are ordered by username and then by time, so each user's activity is
                // grouped in the sheet. ActivityTime is turned into a "yyyy-MM-dd HH:mm:ss" string
                // in the projection.
                var dt = DataProcessing.ToDataTable(await db.Activities
                    .Where(x => x.ActivityTime >= yesterday && x.ActivityTime <= today)
                    .OrderBy(x => x.Username).ThenBy(x => x.ActivityTime).Select(x =>
                        new ActivityDto
                        {
                            Id = x.Id,
                            ComputeTypeName = x.ComputeTypeName,
                            Username = x.Username,
                            ActivityDescription = x.Activity,
                            ActivityTime = x.ActivityTime.ToString("yyyy-MM-dd HH:mm:ss")
                        })
                    .ToListAsync());
                var excelFileName = "Activity.xlsx";

                var sb = new StringBuilder();
                sb.AppendLine("Hello, this is an automated message sent from the AWS WorkSpace Management Portal");

                var _Host = configuration.SMTPServer;
                // SMTPPort is nullable, and .Value throws when it has no value. That exception is
                // handled by the outer catch.
                var _Port = configuration.SMTPPort.Value;
                var _Username = configuration.SMTPUser;
                var _Password = configuration.SMTPPwdDecrypted;
                var smtpClient = new SmtpClient(_Host, _Port)
                {
                    EnableSsl = configuration.SMTPTLS,
                    Credentials = new NetworkCredential(_Username, _Password)
                };

                var mailMessage = new MailMessage(configuration.FromEmail, configuration.ReportEmail)
                {
                    Subject = "AWS WorkSpace Report",
                    Body = sb.ToString()
                };


                using (var wb = new XLWorkbook())
                {
                    // The worksheet columns come from the DataTable built from ActivityDto, so
                    // changing that DTO changes the spreadsheet layout.
                    wb.Worksheets.Add(dt);
                    using (var stream = new MemoryStream())
                    {
                        wb.SaveAs(stream);
                        // The stream must be rewound after SaveAs, or the attachment would be read
                        // from the end and arrive empty.
                        stream.Position = 0;
                        // The attachment reads the MemoryStream when the mail is sent, so Send
                        // must stay inside this using block, before the stream is disposed.
                        mailMessage.Attachments.Add(new Attachment(stream, excelFileName,
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
                        // A send failure is only written to the file log here. It does not reach
                        // the outer catch or the error log.
                        try
                        {
                            smtpClient.Send(mailMessage);
                        }
                        catch (Exception e)
                        {
                            _amazonCoreService.WriteToFile("Error Sending  Activity Log " + e.Message + " " +
                                                           DateTime.Now.ToString());
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog(e.Message, nameof(AmazonWorkspaceCommunicationService),
                nameof(SendActivityLog), LoggingSeverity.High, e, LogSource.Unknown);
            _amazonCoreService.WriteToFile("Send Activity Log error  " + e.Message + " " + DateTime.Now.ToString());
        }
    }

    public async Task<bool> SendWorkSpaceCreated(string recipientemail, string username, string regcode,
        string workspaceId)
    {
        // The context is created outside the try, so a failure here goes to the caller instead of
        // returning false.
        await using var db = _contextFactory.CreateDbContext();
        try
        {
            // An unknown workspaceId gives null here. The next line then throws, and the catch
            // turns that into a false result.
            var w = db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == workspaceId);
            // When an alias exists, it replaces RegCode on the tracked entity in memory so the
            // template shows the alias. This method never calls SaveChanges.
            w.RegCode = string.IsNullOrEmpty(w.RegCodeAlias) ? w.RegCode : w.RegCodeAlias;

            // The alternate address is looked up from the primary one first. The workspace's own
            // AlternateEmail is used only when that lookup returns nothing.
            var altemail = _amazonCoreService.AlternateEmail(recipientemail);
            //when the primary email has been not created using graph or else, use the alternate email entered in the newusermodel form.
            if (string.IsNullOrEmpty(altemail) && !string.IsNullOrEmpty(w.AlternateEmail))
                altemail = w.AlternateEmail;

            var request = new TemplatedCommunicationRequest
            {
                TemplateName = "WorkSpaceCreated",
                ToAddress = recipientemail,
                TemplateValues = new Dictionary<string, string>()
            };
            // The alternate address goes on the same request as an extra recipient. The reminder
            // path instead sends a separate message.
            if (!string.IsNullOrEmpty(altemail))
                request.AdditionalEmails = [altemail];

            _amazonCoreService.PopulateEmailTemplateVariables(request, w);

            // Call the template email function
            return await _communicationService.SendTemplatedCommunication(request);
        }
        catch (Exception ex)
        {
            // Log the error and return false
            _loggingService.CreateErrorLog("Error sending WorkSpace (" + workspaceId + ") created email: " + ex.Message,
                nameof(AmazonWorkspaceCommunicationService), nameof(SendWorkSpaceCreated), LoggingSeverity.High, ex,
                LogSource.Unknown);
            return false;
        }
    }

    /// <summary>
    /// Returns false only when no CustomSettings row exists. It returns true when reminders are
    /// disabled, and also after the loop even if some individual sends failed.
    /// </summary>
    public async Task<bool> SendEmailReminders()
    {
        await using var db = _contextFactory.CreateDbContext();
        var request = new TemplatedCommunicationRequest();
        var customSettings = await db.CustomSettings.FirstOrDefaultAsync();

        //no config found. exit email reminders
        if (customSettings == null)
            return false;

        //exit email reminders if not enabled
        if (!customSettings.EnableEmailReminders)
            return true;

        var emailReminders = await db.EmailReminders.ToListAsync();

        // Workspaces match a reminder only when UnusedDays equals its FrequencyDays exactly. For
        // example, a reminder with FrequencyDays 14 reaches a workspace only while its UnusedDays
        // is 14. Two reminders with the same FrequencyDays both send to the same workspaces.
        foreach (var reminder in emailReminders)
        {
            //get workspaces that have been unused for the reminder's frequency days
            var workSpaces =
                await db.DirectoryWorkspaces.Where(x => x.UnusedDays == reminder.FrequencyDays).ToListAsync();
            foreach (var workSpace in workSpaces)
            {
                try
                {
                    // Only a null Email is skipped, and it is logged at Medium severity. An empty
                    // string still goes through to the send.
                    if (workSpace.Email == null)
                    {
                        _loggingService.CreateErrorLog($"WorkSpace {workSpace.WorkSpId} has no email",
                            nameof(AmazonWorkspaceCommunicationService),
                            nameof(SendEmailReminders), LoggingSeverity.Medium, null, LogSource.Unknown);
                        continue;
                    }

                    var altEmail = _amazonCoreService.AlternateEmail(workSpace.Email);

                    request = new TemplatedCommunicationRequest
                    {
                        TemplateName = "UnusedReminder",
                        ToAddress = workSpace.Email,
                        TemplateValues = new Dictionary<string, string>()
                    };

                    _amazonCoreService.PopulateEmailTemplateVariables(request, workSpace);
                    // If the primary send throws, the outer catch handles it and the
                    // alternate-address send for this workspace is skipped too.
                    await _communicationService.SendTemplatedReminderCommunication(request, reminder);

                    if (!string.IsNullOrEmpty(altEmail))
                    {
                        // This inner try keeps a failure on the alternate address from being
                        // logged as a primary-send failure. Its log message also leaves out the
                        // exception text.
                        try
                        {
                            request = new TemplatedCommunicationRequest
                            {
                                TemplateName = "UnusedReminder",
                                ToAddress = altEmail,
                                TemplateValues = new Dictionary<string, string>()
                            };
                            _amazonCoreService.PopulateEmailTemplateVariables(request, workSpace);

                            // Call the template email function
                            await _communicationService.SendTemplatedReminderCommunication(request, reminder);
                        }
                        catch (Exception e)
                        {
                            _loggingService.CreateErrorLog("Error populating reminder " + workSpace.WorkSpId,
                                nameof(AmazonWorkspaceCommunicationService), nameof(SendEmailReminders),
                                LoggingSeverity.High,
                                e, LogSource.Unknown);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Log the error and continue with the next WorkSpace
                    _loggingService.CreateErrorLog(
                        "Error sending WorkSpace (" + workSpace.WorkSpId + ") reminder email: " + ex.Message,
                        nameof(AmazonWorkspaceCommunicationService), nameof(SendEmailReminders), LoggingSeverity.High,
                        ex, LogSource.Unknown);
                }
            }
        }

        // Reached after every reminder and workspace has been processed, whatever the individual
        // send results were.
        return true;
    }
}
