/*
 * Shapes Hangfire job data for a report. The report model holds enqueued and failed job lists, and
 * each row class carries the fields one table shows. The details class repeats the failed-job
 * fields and adds exception details and arguments for a single failed job. Both report lists start
 * empty, so a view can enumerate them even when nothing is added. All timestamps are nullable and
 * may be missing.
 */
namespace WSM.ViewModels.Reports;

public class HangfireJobsReportViewModel
{
    public List<HangfireEnqueuedJobViewModel> EnqueuedJobs { get; set; } = new();

    public List<HangfireFailedJobViewModel> FailedJobs { get; set; } = new();
}

public class HangfireEnqueuedJobViewModel
{
    public string JobId { get; set; }

    public string Queue { get; set; }

    public string JobName { get; set; }

    public DateTime? EnqueuedAt { get; set; }
}

public class HangfireFailedJobViewModel
{
    public string JobId { get; set; }

    public string JobName { get; set; }

    public DateTime? FailedAt { get; set; }

    public string ExceptionType { get; set; }

    public string ExceptionMessage { get; set; }
}

public class HangfireFailedJobDetailsViewModel
{
    public string JobId { get; set; }

    public string JobName { get; set; }

    public DateTime? FailedAt { get; set; }

    public string ExceptionType { get; set; }

    public string ExceptionMessage { get; set; }

    public string ExceptionDetails { get; set; }

    public string Arguments { get; set; }
}
