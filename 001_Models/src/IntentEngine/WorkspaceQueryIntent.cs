namespace Models.IntentEngine
{
    /// <summary>
    /// What a free-text question asks for: which workspaces, which data, over what time range and
    /// with which filters.
    /// </summary>
    public class WorkspaceQueryIntent
    {
        public TargetScopeType ScopeType { get; set; }
        public List<string> WorkspaceIds { get; set; }
        public List<string> Usernames { get; set; }
        public List<string> ComputerNames { get; set; }
        public DataFocus Focus { get; set; }
        public TimeRangeIntent TimeRange { get; set; }
        public AnomalyFilterIntent AnomalyFilter { get; set; }
        public ProcessFilterIntent ProcessFilter { get; set; }
    }

    public enum TargetScopeType
    {
        AllAccessible,
        ById,
        ByUsernames
    }

    public enum DataFocus
    {
        Both,
        AnomaliesOnly,
        ProcessesOnly
    }
}
