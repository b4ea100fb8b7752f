/*
 * Flat, init-only view of one process's CPU, memory and process-count statistics. A private
 * factory copies the figures from a ProcessContributorSummary and converts memory from bytes to
 * megabytes along the way.
 */
namespace Models.WorkspaceAdvisor.Llm;

public sealed class ProcessContributorForPrompt
{
    public required string ProcessName { get; init; }
    public string? ProcessUsername { get; init; }
    public int SampleCount { get; init; }

    public int MaxCpuPercent { get; init; }
    public double AverageCpuPercent { get; init; }

    public double MaxMemoryMb { get; init; }
    public double AverageMemoryMb { get; init; }

    public int MaxProcessCount { get; init; }
    public double AverageProcessCount { get; init; }

    /// <summary>
    /// Divides bytes by 1024 twice and rounds to two decimals, so 157,286,400 bytes becomes 150.00
    /// MB. All other fields are copied unchanged.
    /// </summary>
    private static ProcessContributorForPrompt ToPromptProcess(ProcessContributorSummary process)
    {
        return new ProcessContributorForPrompt
        {
            ProcessName = process.ProcessName,
            ProcessUsername = process.ProcessUsername,
            SampleCount = process.SampleCount,

            MaxCpuPercent = process.MaxProcessorUsage,
            AverageCpuPercent = process.AverageProcessorUsage,

            MaxMemoryMb = Math.Round(process.MaxMemoryBytes / 1024d / 1024d, 2),
            AverageMemoryMb = Math.Round(process.AverageMemoryBytes / 1024d / 1024d, 2),

            MaxProcessCount = process.MaxProcessCount,
            AverageProcessCount = process.AverageProcessCount
        };
    }
}
