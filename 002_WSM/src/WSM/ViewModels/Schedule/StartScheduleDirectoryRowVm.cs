namespace WSM.ViewModels.Schedule;

/// <summary>
/// One directory in the start schedule list, with the state of its schedule if it has one.
/// </summary>
public class StartScheduleDirectoryRowVm
{
    public string AccountId { get; set; }

    public string Region { get; set; }

    public string DirectoryId { get; set; }

    public string DirectoryName { get; set; }

    /// <summary>True when the directory has a saved schedule, enabled or not.</summary>
    public bool IsConfigured { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>The schedule's next run in UTC; null when there is no schedule.</summary>
    public DateTime? NextRunUtc { get; set; }
}
