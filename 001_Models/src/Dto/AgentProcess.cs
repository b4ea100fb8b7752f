/*
 * Holds one process's name, processor and memory usage, instance count and owning user.
 */
namespace Models.Dto;

public class AgentProcess
{
    public string ProcessName { get; set; }

    public byte ProcessorUsage { get; set; }

    public long MemoryUsage { get; set; }

    public short ProcessCount { get; set; }

    public string Username { get; set; }
}
