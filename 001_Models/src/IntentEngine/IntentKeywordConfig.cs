namespace Models.IntentEngine
{
    /// <summary>
    /// Keyword lists the keyword intent engine looks for in a question. A question matches a list
    /// when it contains any of its words; the question is lowercased first, so the words must be
    /// lowercase.
    /// </summary>
    public class IntentKeywordConfig
    {
        public List<string> MyWorkspacesWords { get; set; } = new();
        public List<string> AllWorkspacesWords { get; set; } = new();

        public List<string> AnomalyWords { get; set; } = new();
        public List<string> ProcessWords { get; set; } = new();

        public List<string> Last24HoursWords { get; set; } = new();
        public List<string> Last7DaysWords { get; set; } = new();
        public List<string> Last30DaysWords { get; set; } = new();

        public List<string> CpuWords { get; set; } = new();
        public List<string> MemoryWords { get; set; } = new();

        public List<string> HighSeverityWords { get; set; } = new();
        public List<string> MediumSeverityWords { get; set; } = new();
        public List<string> LowSeverityWords { get; set; } = new();

        public List<string> OpenStatusWords { get; set; } = new();
        public List<string> ClosedStatusWords { get; set; } = new();

        public List<string> CpuHeavyWords { get; set; } = new();
        public List<string> MemoryHeavyWords { get; set; } = new();
    }
}
