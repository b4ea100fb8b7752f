#region Using Directives

using System.Threading.Tasks;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Handles Function for Emails from the application
/// </summary>

public interface IAmazonWorkspaceCommunicationService
{
    Task SendActivityLog();

    /// <summary>
    /// Returns a bool, while SendActivityLog returns no result.
    /// </summary>
    Task<bool> SendEmailReminders();

    Task<bool> SendWorkSpaceCreated(string recipientemail, string username, string regcode, string workspaceId);
}
