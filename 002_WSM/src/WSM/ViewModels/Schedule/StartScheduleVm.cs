using Directory = Models.Directory;

namespace WSM.ViewModels.Schedule;

/// <summary>
/// The WorkSpaces start schedule page: every directory's row, and the form for the selected
/// directory's schedule.
/// </summary>
public class StartScheduleVm
{
    public List<StartScheduleDirectoryRowVm> DirectoryList { get; set; }

    public string SelectedAccountId { get; set; }

    public string SelectedDirectoryId { get; set; }

    /// <summary>The directory matching both selected ids; null when none does.</summary>
    public Directory SelectedDirectory { get; set; }

    public bool Enabled { get; set; }

    /// <summary>Daily, Weekly or Monthly.</summary>
    public string FrequencyType { get; set; }

    /// <summary>Used by Weekly schedules only.</summary>
    public int? DayOfWeek { get; set; }

    /// <summary>1 to 31; used by Monthly schedules only.</summary>
    public int? DayOfMonth { get; set; }

    /// <summary>HH:mm, 24-hour local time.</summary>
    public string StartTime { get; set; }

    /// <summary>The temporary AutoStop timeout in hours; the post requires more than 0.</summary>
    public int? AutoStopTimeoutHours { get; set; }
}
