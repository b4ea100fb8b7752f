/*
 * Init-only settings for a local model call, each with a default value.
 */
namespace Models.WorkspaceAdvisor.Llm;

public sealed class LocalLlmOptions
{
    public string Endpoint { get; init; } = "http://localhost:11434";
    public string Model { get; init; } = "llama3.2:3b";
    public double Temperature { get; init; } = 0.1;
}
