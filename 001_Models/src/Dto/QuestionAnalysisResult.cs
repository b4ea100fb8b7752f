/*
 * Holds a raw question alongside an intent, name, username, email, computer name, WorkSpace id,
 * metric and free-text notes.
 */
namespace Models.Dto;

public class QuestionAnalysisResult
{
    public string Intent { get; set; }
    public string FullName { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string ComputerName { get; set; }
    public string WorkspaceId { get; set; }
    public string Metric { get; set; }
    public string RawQuestion { get; set; }
    public string Notes { get; set; }
}
