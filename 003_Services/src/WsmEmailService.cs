/*
 * Implements the ASP.NET Core Identity UI email sender. For each message it reads the
 * configuration from the configuration service. It then passes the HTML body, subject, configured
 * FromEmail sender and recipient to the communication service.
 */
using Microsoft.AspNetCore.Identity.UI.Services;

namespace Services;

public class WsmEmailService : IEmailSender
{
    private readonly ICommunicationService _communicationService;
    private readonly IConfigurationService _configurationService;

    public WsmEmailService(ICommunicationService communicationService, IConfigurationService configurationService)
    {
        _communicationService = communicationService;
        _configurationService = configurationService;
    }
    
    public async Task SendEmailAsync(string email, string subject, string htmlMessage)
    {
        var config = await _configurationService.GetConfiguration();
        await _communicationService.SendSimpleCommunication(htmlMessage, subject, config.FromEmail, email);
    }
}
