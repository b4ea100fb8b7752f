/*
 * Rows for a process usage report per compute type. The CPU query result holds current and average
 * processor usage as int, and the memory query result holds current and average memory as long.
 * The report row carries both pairs together.
 */
namespace Models.Dto
{
    public class ProcessReportDto
    {
        public string? ComputeTypeName { get; set; }
        public string? ProcessName { get; set; }
        public int ProcessorUsage { get; set; }
        public int AvgProcessorUsage { get; set; }
        public long MemoryUsage { get; set; }
        public long AvgMemoryUsage { get; set; }
    }

    public class ProcessReportCpuQueryResult
    {
        public string? ComputeTypeName { get; set; }
        public string? ProcessName { get; set; }
        public int ProcessorUsage { get; set; }
        public int AvgProcessorUsage { get; set; }

    }

    public class ProcessReportMemQueryResult
    {
        public string? ComputeTypeName { get; set; }
        public string? ProcessName { get; set; }
        public long AvgMemoryUsage { get; set; }
        public long MemoryUsage { get; set; }

    }
}
