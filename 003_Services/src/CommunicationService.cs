/*
 * Sends HTML email over SMTP by placing template text, or content the caller supplies, into a
 * shared HTML shell read from disk and then inlining its CSS. Each public send first loads the
 * portal configuration, which provides the SMTP settings and, for templated mail, the sender
 * address. Templated sends build their message through BuildMessage or BuildReminder. These return
 * null for a disabled template, and the caller then reports success without sending anything. Send
 * failures in the templated paths are logged and returned as false.
 */
using System.Net;
using System.Net.Mail;
using System.Reflection;
using Models;
using Models.Requests;
using Services.AmazonWsm;
using PreMailer.Net;

namespace Services;

public class CommunicationService : ICommunicationService
{
    IConfigurationService _configurationService;
    IAmazonCoreService _amazonCoreService;
    ILoggingService _loggingService;

    public CommunicationService(IConfigurationService configurationService, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
    {
        _configurationService = configurationService;
        _amazonCoreService = amazonCoreService;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Sends to ToAddress first, then resends the same MailMessage to each additional address in
    /// turn. The method returns true once the primary send succeeds, even if some additional sends
    /// fail. If the primary send fails, no additional address is tried and the method returns
    /// false. Exceptions thrown while building the message are not caught here.
    /// </summary>
    public async Task<bool> SendTemplatedCommunication(TemplatedCommunicationRequest request)
    {
        var configuration = await _configurationService.GetConfiguration();
        var client = GetSmtpClient(configuration);

        var communication = await BuildMessage(request, configuration);

        // Null means the template is disabled, so nothing is sent and the request still counts as
        // handled.
        if (communication == null)
        {
            return true;
        }

        try
        {
            await client.SendMailAsync(communication);
            _loggingService.CreateLog("SendTemplatedCommunication", "SendTemplatedCommunication", "", request.ToAddress, "System", LoggingSeverity.Info, "CommunicationService", "SendTemplatedCommunication");
            if (request.AdditionalEmails != null && request.AdditionalEmails.Any())
            {
                if (request.AdditionalEmails != null && request.AdditionalEmails.Any())
                {
                    foreach (var email in request.AdditionalEmails)
                    {

                        try
                        {
                            // Clearing first gives each extra address its own copy. For example,
                            // with AdditionalEmails ["a", "b"], one message goes to ToAddress,
                            // then one to a alone, then one to b alone.
                            communication.To.Clear();
                            communication.To.Add(new MailAddress(email));
                            await client.SendMailAsync(communication);
                            _loggingService.CreateLog("SendTemplatedCommunication", "SendTemplatedCommunication", "", email, "System", LoggingSeverity.Info, "CommunicationService", "SendTemplatedCommunication");
                        }
                        catch (Exception ex)
                        {
                            // Catching per address means an invalid address or a failed send only
                            // skips that one recipient and leaves the overall true result
                            // unchanged.
                            _loggingService.CreateErrorLog($"SendTemplatedCommunication failed for email: {email}", "CommunicationService", "SendTemplatedCommunication", LoggingSeverity.Error, ex);
                        }
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("AS 7904 Error sending Email " + ex.Message + DateTime.Now.ToString());
            _loggingService.CreateErrorLog("Error sending message:" + ex.Message, "CommunicationService", "SendTemplatedCommunication", LoggingSeverity.Error, ex);
            return false;
        }
    }

    /// <summary>
    /// Unlike the non-reminder path, additional addresses join the primary recipient on one
    /// message. A single send reaches everyone, and one failure returns false for all. A build
    /// failure also returns false, since BuildReminder has already logged it.
    /// </summary>
    public async Task<bool> SendTemplatedReminderCommunication(TemplatedCommunicationRequest request, EmailReminder reminder)
    {
        var configuration = await _configurationService.GetConfiguration();
        var client = GetSmtpClient(configuration);

        MailMessage communication;
        try
        {
            communication = await BuildReminder(request, configuration, reminder);
        }
        catch (Exception)
        {
            return false;
        }

        if (communication == null)
        {
            return true;
        }

        if (request.AdditionalEmails != null && request.AdditionalEmails.Any())
        {
            foreach (var email in request.AdditionalEmails)
            {
                // This loop sits outside both try blocks, so an address that MailAddress rejects
                // throws out of the method instead of returning false.
                communication.To.Add(new MailAddress(email));
            }
        }

        try
        {
            await client.SendMailAsync(communication);
            return true;
        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("AS 7904 Error sending Email " + ex.Message + DateTime.Now.ToString());
            _loggingService.CreateErrorLog("Error sending message:" + ex.Message, "CommunicationService", "SendTemplatedCommunication", LoggingSeverity.Error, ex);
            return false;
        }
    }

    /// <summary>
    /// Skips the template lookup and the disabled check and uses the caller's from and to
    /// addresses. Exceptions from reading the shell, inlining the CSS or sending reach the caller.
    /// </summary>
    public async Task SendSimpleCommunication(string emailContent, string subject, string from, string to)
    {
        var configuration = await _configurationService.GetConfiguration();

        var htmlSource = await WsmTemplate();
        htmlSource = htmlSource.Replace("{{bodyContent}}", emailContent);

        var pm = new PreMailer.Net.PreMailer(htmlSource);
        // Moving the CSS into each element's style attribute keeps the styling in mail clients
        // that drop style blocks.
        var result = pm.MoveCssInline();
        var communication = new MailMessage(from, to)
        {
            IsBodyHtml = true,
            Body = result.Html,
            Subject = subject
        };


        var client = GetSmtpClient(configuration);
        await client.SendMailAsync(communication);
    }

    /// <summary>
    /// Returns null when the template is disabled and throws when there is no usable content.
    /// </summary>
    private async Task<MailMessage> BuildMessage(TemplatedCommunicationRequest request, PortalConfiguration configuration)
    {
        var htmlSource = await WsmTemplate();

        var template = await _configurationService.GetEmailTemplate(request.TemplateName);

        if (template.DisableEmail)
        {
            return null;
        }

        // Use content override if provided, otherwise use template
        var content = string.IsNullOrEmpty(request.ContentOverride) 
            ? template?.Email 
            : request.ContentOverride;

        // An empty override falls back to the template Email, so this throws only when both are
        // empty.
        if (string.IsNullOrEmpty(content))
        {
            throw new Exception("Email template content missing");
        }

        if (request.TemplateValues != null)
        {
            foreach (var value in request.TemplateValues.Keys)
            {
                // The interpolation yields "{{" + key + "}}". For example, the key Name with value
                // "Ann" turns "Hi {{Name}}" into "Hi Ann". Override content gets the same
                // substitution. Keys are applied one after another, so a value that contains
                // another key's placeholder can be filled by a later pass.
                content = content.Replace($"{{{{{value}}}}}", request.TemplateValues[value]);
            }
        }

        // Substitution runs on the content before it enters the shell, so template keys inside the
        // shell itself are not filled.
        htmlSource = htmlSource.Replace("{{bodyContent}}", content);

        var pm = new PreMailer.Net.PreMailer(htmlSource);
        var result = pm.MoveCssInline();

        // A non-empty SubjectOverride takes precedence over the template subject.
        MailMessage communication = new MailMessage(configuration.FromEmail, request.ToAddress)
        {
            IsBodyHtml = true,
            Body = result.Html,
            Subject = !string.IsNullOrEmpty(request.SubjectOverride) ? request.SubjectOverride : template.Subject
        };

        return communication;
    }

    /// <summary>
    /// Follows the same steps as BuildMessage, except that the reminder supplies the subject and
    /// body. Any exception is logged and rethrown, which the caller turns into false.
    /// </summary>
    private async Task<MailMessage> BuildReminder(TemplatedCommunicationRequest request, PortalConfiguration configuration, EmailReminder reminder)
    {
        try
        {
            var htmlSource = await WsmTemplate();

            var template = await _configurationService.GetEmailTemplate(request.TemplateName);
            // These assignments come before the disabled check, so the stored template's
            // DisableEmail still decides whether anything is sent. ContentOverride and
            // SubjectOverride still take precedence over the reminder text.
            template.Subject = reminder.Subject;
            template.Email = reminder.Email;

            if (template.DisableEmail)
            {
                return null;
            }

            // Use content override if provided, otherwise use template
            var content = string.IsNullOrEmpty(request.ContentOverride) 
                ? template?.Email 
                : request.ContentOverride;

            if (string.IsNullOrEmpty(content))
            {
                throw new Exception("Email template content missing");
            }

            if (request.TemplateValues != null)
            {
                foreach (var value in request.TemplateValues.Keys)
                {
                    content = content.Replace($"{{{{{value}}}}}", request.TemplateValues[value]);
                }
            }

            htmlSource = htmlSource.Replace("{{bodyContent}}", content);

            var pm = new PreMailer.Net.PreMailer(htmlSource);
            var result = pm.MoveCssInline();

            MailMessage communication = new MailMessage(configuration.FromEmail, request.ToAddress)
            {
                IsBodyHtml = true,
                Body = result.Html,
                Subject = !string.IsNullOrEmpty(request.SubjectOverride) ? request.SubjectOverride : template.Subject
            };

            return communication;
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog("Error building reminder", "CommunicationService", "BuildReminder", LoggingSeverity.Error, ex);
            throw;
        }
    }

    /// <summary>
    /// Reads the file again on every call from EmailTemplates next to the executing assembly, so
    /// the file must be deployed alongside it.
    /// </summary>
    private async Task<string> WsmTemplate()
    {
        var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var templatePath = Path.Combine(exePath, "EmailTemplates", "WsmTemplate.html");
        var doc1 = await File.ReadAllTextAsync(templatePath);

        return doc1;
    }

    private SmtpClient GetSmtpClient(PortalConfiguration configuration)
    {
        // Each send creates its own client. SMTPPort is read with .Value, so a configuration with
        // no port throws InvalidOperationException here, before any message is built.
        var client = new SmtpClient(configuration.SMTPServer, configuration.SMTPPort.Value)
        {
            EnableSsl = configuration.SMTPTLS,
            Credentials = new NetworkCredential()
            {
                UserName = configuration.SMTPUser,
                Password = configuration.SMTPPwdDecrypted
            }
        };
        return client;
    }
}
