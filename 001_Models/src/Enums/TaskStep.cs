namespace Models.Enums
{
    /// <summary>
    /// The stage of a PortalTask, stored as its number in PortalTask.Step (TaskSummaryHelper reads
    /// the same numbers; the task runner in AmazonWorkspaceLifecycleService acts on them).
    /// </summary>
    public enum TaskStep
    {
        /// <summary>Creating (or copying) the AD user account.</summary>
        CreateUser = 0,

        /// <summary>AD user created; groups and extended attributes next.</summary>
        UserCreated = 2,

        /// <summary>Configuring the user; a WorkSpace is requested next when one is wanted.</summary>
        ConfigureUser = 3,

        /// <summary>WorkSpace requested; waiting for it to become available.</summary>
        WorkSpaceRequested = 4,

        /// <summary>Deleting the old computer object after a rebuild.</summary>
        DeleteComputerObject = 100,

        /// <summary>Rebooting the WorkSpace.</summary>
        Reboot = 200,

        /// <summary>AutoDelete has scheduled the WorkSpace's termination.</summary>
        AutoDeleteScheduled = 600,

        /// <summary>A user has scheduled the WorkSpace's termination for ActionDateTime.</summary>
        ScheduledForDeletion = 601
    }
}
