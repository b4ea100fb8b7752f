namespace Models.Enums
{
    /// <summary>
    /// The bulk actions on selected workspaces. The numbers are the SelectedAction codes that
    /// BulkWorkspaceJob switches on (0 to 12), so they must not change.
    /// </summary>
    public enum BulkAction
    {
        Stop = 0,
        Start = 1,
        ToggleAutoStop = 2,
        ToggleAlwaysOn = 3,
        Restart = 4,
        Rebuild = 5,
        Restore = 6,
        Terminate = 7,
        MigrateProfile = 8,
        ModifyComputeType = 9,
        ModifyProtocol = 10,
        ScheduleTerminationRequest = 11,
        AddTag = 12
    }
}
