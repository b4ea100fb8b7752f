/*
 * Tracks prompt and generation token counts.
 */
namespace Models.Dto;

public class BedrockTokenUsage
{
    public int PromptTokens { get; set; }
    public int GenerationTokens { get; set; }
    /// <summary>
    /// Computed on each read, so it never drifts from its parts.
    /// </summary>
    public int TotalTokens => PromptTokens + GenerationTokens;
}
