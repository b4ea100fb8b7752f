/*
 * Collects portal tasks and Hangfire recurring, scheduled and enqueued jobs for the task queue
 * page, plus the LigitationHoldEnabled flag.
 */
using Hangfire.States;

namespace WSM.ViewModels.TaskQueue;

public class TaskQueueIndexViewModel
{
    public List<PortalTask> PortalTasks { get; set; }

    public List<HangfireRecurringJobDto> BackgroundTasks { get; set; }

    public List<HangfireScheduledJobDto> ScheduledTasks { get; set; }

    public List<HangfireEnqueuedJobDto> EnqueuedTasks { get; set; }

    public bool LigitationHoldEnabled { get; set; }
}
