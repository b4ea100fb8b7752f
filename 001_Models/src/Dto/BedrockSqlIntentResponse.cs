/*
 * Carries a question with its type, a SQL string, user and WorkSpace identifiers, a clarifying
 * question, token counts and a validity flag; TotalTokens here is stored, not computed.
 */
namespace Models.Dto;

public sealed class BedrockSqlIntentResponse
{
    public string Question { get; set; }

    public string QuestionType { get; set; }
    public string SQLString { get; set; }

    public string GivenName { get; set; }
    public string Surname { get; set; }
    public string Username { get; set; }

    public string ComputerName { get; set; }
    public string WorkSpaceId { get; set; }

    public string ClarifyQuestion { get; set; }

    public int PromptTokens { get; set; }
    public int GenerationTokens { get; set; }
    public int TotalTokens { get; set; }

    public bool ValidDto { get; set; }
}
