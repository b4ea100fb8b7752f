/*
 * Per-process nullable averages and peak for CPU, memory, disk I/O and instance count, plus a
 * category label.
 */
namespace Models.Dto;

public class TopProcessSample
{
    public string ProcessName { get; set; }
    public double? AvgCpuPct { get; set; }
    public double? AvgMemoryMb { get; set; }
    public double? PeakMemoryMb { get; set; }
    public double? AvgDiskIoOps { get; set; }
    public double? AvgProcessCount { get; set; }
    public string Category { get; set; }
}
