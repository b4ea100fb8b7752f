/*
 * Manages WorkSpaces start schedules keyed by account and directory: it saves and lists them,
 * checks each against a supplied UTC time for its next run or due state, processes due ones, and
 * records when one was triggered.
 */
using Models;

namespace Services;

public interface IWorkSpacesStartService
{
    Task<WorkSpacesStartSchedule> GetSchedule(string accountId, string directoryId);

    Task SaveSchedule(WorkSpacesStartSchedule schedule);

    Task<List<WorkSpacesStartSchedule>> GetSchedules();

    /// <summary>
    /// Both time checks take utcNow as an argument instead of reading the clock themselves.
    /// </summary>
    DateTime? GetNextRunUtc(WorkSpacesStartSchedule schedule, DateTime utcNow);

    Task ProcessDueSchedules();

    bool IsScheduleDueNow(WorkSpacesStartSchedule schedule, DateTime utcNow);

    Task MarkScheduleTriggered(int scheduleId, DateTime triggeredUtc);
    Task RevertDirectoryAutoStopTimeout(string accountId, string region, string directoryId);
}
