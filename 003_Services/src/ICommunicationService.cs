/*
 * Sends email-style messages: plain ones from explicit fields, templated ones that report success
 * as a bool, and templated reminders tied to an EmailReminder.
 */
using Models.Requests;
using Models;

namespace Services
{
    public interface ICommunicationService
    {
        Task SendSimpleCommunication(string emailContent, string subject, string from, string to);
        Task<bool> SendTemplatedCommunication(TemplatedCommunicationRequest request);
        Task<bool> SendTemplatedReminderCommunication(TemplatedCommunicationRequest request, EmailReminder reminder);
    }
}
