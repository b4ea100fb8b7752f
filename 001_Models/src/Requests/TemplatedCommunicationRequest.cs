/*
 * Carries a template name with its placeholder values, a recipient, and optional subject and
 * content overrides.
 */
namespace Models.Requests
{
    public class TemplatedCommunicationRequest
    {
        public string TemplateName { get; set; }
        public Dictionary<string, string> TemplateValues { get; set; }
        public string ToAddress { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add addresses without a null check.
        /// </summary>
        public List<string> AdditionalEmails { get; set; } = new List<string>();
        public string SubjectOverride { get; set; }
        public string ContentOverride { get; set; }
    }
}
