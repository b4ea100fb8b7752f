namespace Models.Enums
{
    /// <summary>
    /// Stored as its number in WsmLogs.Severity; the names are the ones the code logs with.
    /// </summary>
    public enum LoggingSeverity
    {
        Trace,
        Debug,
        Info,
        Information,
        Informational,
        Normal,
        Notice,
        Audit,
        Senstive,
        Important,
        Warning,
        Medium,
        High,
        Error,
        ERROR,
        Critical,
        CRITICAL,
        Fatal,
        EMERGENCY
    }

    /// <summary>
    /// Where a log entry came from. Stored as its number in WsmLogs.LogSource.
    /// </summary>
    public enum LogSource
    {
        Unknown,
        BACKGROUNDPROCESS,
        Portal,
        Web,
        Frontend,
        Admin,
        Api,
        API,
        ApiEndpoint,
        Application,
        WSM,
        Service,
        System,
        Infrastructure,
        Aws,
        Jobs,
        Script,
        BackEnd
    }

    public enum ScheduleType
    {
        Daily,
        Weekly,
        Monthly,
        Cron
    }

    public enum AdminTileType
    {
        Listed,
        Percentage,
        Graph
    }

    public enum InstallerType
    {
        EXE,
        MSI
    }

    public enum DetectMode
    {
        FilePath,
        MsiProductCode,
        RegistryValue
    }

    public enum DeploymentRunStatus
    {
        Pending,
        Running,
        Failed
    }

    /// <summary>
    /// Stored as its number in WorkspaceProvisionLogs.Action, so new names go at the end.
    /// </summary>
    public enum WorkspaceHistoryAction
    {
        None,
        Create,
        Created,
        Creation,
        Delete,
        Deleted,
        Removed,
        Terminate,
        Termination,
        Reboot,
        Rebuild,
        Rebuilding,
        Restore,
        Restoring,
        Migrate,
        ChangeMode,
        ModeChange,
        ChangeCompute,
        TypeChange,
        ChangeRootVolume,
        ChangeUserVolume,
        Virtualization,
        ToggledPowerMode,
        ToggledComputeType,
        ToggledRootVolume,
        ToggledUserVolume,
        ToggledVirtualization,
        EntraIDJoin,
        IntuneEnroll
    }
}
