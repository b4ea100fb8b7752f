namespace Models.Workspace;

/// <summary>
/// One process of one WorkSpace summarised over the WorkspaceProcesses samples read: peak and
/// average CPU (percent) and memory (the agent's MemoryUsage figure), and when it was last seen.
/// </summary>
public class WorkSpaceHighProcess
{
    public string ProcessName { get; set; }

    public int ProcessorUsage { get; set; }

    public int AvgProcessorUsage { get; set; }

    public long MemoryUsage { get; set; }

    public long AvgMemoryUsage { get; set; }

    public int Samples { get; set; }

    public DateTime LastSeen { get; set; }
}
