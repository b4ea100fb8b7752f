/*
 * Flat, init-only copy of one rule finding, with category and severity held as strings and an
 * optional technical detail.
 */
namespace Models.WorkspaceAdvisor.Llm;

public sealed class RuleFindingForPrompt
{
    public required int Id { get; init; }
    public required string Category { get; init; }
    public required string Severity { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public required string Recommendation { get; init; }
    public string? TechnicalDetail { get; init; }
}
