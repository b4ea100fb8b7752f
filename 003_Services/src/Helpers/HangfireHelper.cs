/*
 * Reads Hangfire job storage for a monitoring dashboard and performs two manual actions,
 * triggering a recurring job and deleting a scheduled one. The two counters take an IMonitoringApi
 * from the caller, and their results feed the badge and tile helpers, which map the counts to CSS
 * class names by fixed thresholds. The list and action methods reach storage through the static
 * JobStorage.Current, so Hangfire storage must be configured before they are called. The lists map
 * storage records to DTOs and sort them with missing times placed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Models.Dto;

namespace Services.Helpers
{
    public static class HangfireHelper
    {
        /// <summary>
        /// Makes one EnqueuedCount call per queue the API reports and adds the results; with no
        /// queues the total is 0.
        /// </summary>
        public static long GetTotalEnqueuedJobs(IMonitoringApi monitoringApi)
        {
            return monitoringApi.Queues()
                .Sum(queue => monitoringApi.EnqueuedCount(queue.Name));
        }

        /// <summary>
        /// Counts failed jobs whose FailedAt falls within the last minutes argument of now (UTC),
        /// using 30 when minutes is null; for example, 60 counts the last hour.
        /// </summary>
        public static int GetFailedJobsInLast30Minutes(IMonitoringApi monitoringApi, int? minutes)
        {
            if (!minutes.HasValue)
            {
                minutes = 30;
            }
            DateTime cutoff = DateTime.UtcNow.AddMinutes(-minutes.Value);

            long failedCount = monitoringApi.FailedCount();
            int recentFailedJobs = 0;

            const int pageSize = 100;

            // Walks the failed list in pages of 100. With 250 failures the loop requests offsets
            // 0, 100 and 200, and it stops early if a page comes back null or empty.
            for (long from = 0; from < failedCount; from += pageSize)
            {
                var page = monitoringApi.FailedJobs((int)from, pageSize);

                if (page == null || page.Count == 0)
                {
                    break;
                }

                foreach (var job in page)
                {
                    // A job without a FailedAt is neither counted nor used to end the scan.
                    var failedAt = job.Value?.FailedAt;

                    if (failedAt.HasValue)
                    {
                        if (failedAt.Value >= cutoff)
                        {
                            recentFailedJobs++;
                        }
                        else
                        {
                            // Page is ordered by failed-at descending, so we can stop as soon as one job is older
                            return recentFailedJobs;
                        }
                    }
                }
            }

            return recentFailedJobs;
        }

        public static List<HangfireRecurringJobDto> GetRecurringJobs()
        {
            var storage = JobStorage.Current;
            var connection = storage.GetConnection();

            // Reads every recurring job definition from a connection on the current storage. Job
            // holds the job's text form, or null when the record has no job.
            return connection.GetRecurringJobs()
                .Select(job => new HangfireRecurringJobDto
                {
                    Id = job.Id,
                    Job = job.Job?.ToString(),
                    Cron = job.Cron,
                    Queue = job.Queue,
                    TimeZoneId = job.TimeZoneId,
                    LastExecution = job.LastExecution,
                    NextExecution = job.NextExecution,
                    LastJobId = job.LastJobId,
                    Error = job.Error
                })
                .OrderBy(x => x.NextExecution ?? DateTime.MaxValue)
                .ToList();
        }

        public static List<HangfireScheduledJobDto> GetScheduledJobs()
        {
            var monitoringApi = JobStorage.Current.GetMonitoringApi();

            // Reads only the first 1000 scheduled entries. State is the literal "Scheduled"
            // because every entry comes from the scheduled set.
            return monitoringApi.ScheduledJobs(0, 1000)
                .Select(item =>
                {
                    var jobId = item.Key;
                    var job = item.Value;

                    return new HangfireScheduledJobDto
                    {
                        JobId = jobId,
                        Job = job.Job?.ToString(),
                        State = "Scheduled",
                        ScheduledAt = job.ScheduledAt,
                        EnqueueAt = job.EnqueueAt
                    };
                })
                .OrderBy(x => x.EnqueueAt ?? DateTime.MaxValue)
                .ToList();
        }

        public static List<HangfireEnqueuedJobDto> GetEnqueuedJobs()
        {
            var monitoringApi = JobStorage.Current.GetMonitoringApi();
            var queues = monitoringApi.Queues();

            var jobs = new List<HangfireEnqueuedJobDto>();

            foreach (var queue in queues)
            {
                // Reads each queue in full, from offset 0 with int.MaxValue as the count, then
                // sorts across all queues by EnqueuedAt with missing times last.
                var queueJobs = monitoringApi.EnqueuedJobs(queue.Name, 0, int.MaxValue);

                foreach (var item in queueJobs)
                {
                    var jobId = item.Key;
                    var job = item.Value;

                    jobs.Add(new HangfireEnqueuedJobDto
                    {
                        JobId = jobId,
                        Queue = queue.Name,
                        Job = job.Job?.ToString(),
                        EnqueuedAt = job.EnqueuedAt,
                        State = job.State
                    });
                }
            }

            return jobs
                .OrderBy(x => x.EnqueuedAt ?? DateTime.MaxValue)
                .ToList();
        }
        /// <summary>
        /// Reports every outcome as a result object instead of throwing. A blank or unknown id
        /// gives Success false with a message, and only an id that is found gets triggered.
        /// </summary>
        public static TriggerHangfireJobResult TriggerScheduledJob(string recurringJobId)
        {
            if (string.IsNullOrWhiteSpace(recurringJobId))
            {
                return new TriggerHangfireJobResult
                {
                    Success = false,
                    Message = "No recurring job id was supplied."
                };
            }

            var storage = JobStorage.Current;
            using var connection = storage.GetConnection();

            // The id is matched ignoring case, but Trigger and the result receive the caller's own
            // spelling.
            var recurringJob = connection.GetRecurringJobs()
                .FirstOrDefault(x => string.Equals(x.Id, recurringJobId, StringComparison.OrdinalIgnoreCase));

            if (recurringJob == null)
            {
                return new TriggerHangfireJobResult
                {
                    Success = false,
                    JobId = recurringJobId,
                    Message = $"Could not find recurring job '{recurringJobId}'."
                };
            }

            // Asks Hangfire to run the recurring job now; the result message reports it as queued.
            RecurringJob.Trigger(recurringJobId);

            return new TriggerHangfireJobResult
            {
                Success = true,
                JobId = recurringJobId,
                Message = $"Recurring job '{recurringJobId}' has been queued."
            };
        }

        public static DeleteHangfireJobResult DeleteScheduledJob(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
            {
                return new DeleteHangfireJobResult
                {
                    Success = false,
                    Message = "No scheduled job id was supplied."
                };
            }

            // Checks for the job only among the first 1000 scheduled entries, comparing ids
            // exactly and case-sensitively, before any delete is attempted.
            var jobExists = JobStorage.Current
                .GetMonitoringApi()
                .ScheduledJobs(0, 1000)
                .Any(x => x.Key == jobId);

            if (!jobExists)
            {
                return new DeleteHangfireJobResult
                {
                    Success = false,
                    JobId = jobId,
                    Message = $"Could not find scheduled job '{jobId}'."
                };
            }

            var deleted = BackgroundJob.Delete(jobId);

            // A false return from Delete is reported as its own failure message rather than
            // thrown.
            if (!deleted)
            {
                return new DeleteHangfireJobResult
                {
                    Success = false,
                    JobId = jobId,
                    Message = $"Scheduled job '{jobId}' could not be deleted."
                };
            }

            return new DeleteHangfireJobResult
            {
                Success = true,
                JobId = jobId,
                Message = $"Scheduled job '{jobId}' has been deleted."
            };
        }

        public static string GetEnqueuedBadgeClass(long count)
        {
            // 0 to 3 maps to success, 4 to 10 to warning, and 11 or more to danger. For example, 7
            // enqueued jobs give dashboard-status-warning.
            return count switch
            {
                <= 3 => "dashboard-status-success",
                <= 10 => "dashboard-status-warning",
                _ => "dashboard-status-danger"
            };
        }

        public static string GetFailedBadgeClass(int count)
        {
            // Only exactly 0 is success, 1 to 3 is warning and 4 or more is danger, so 2 recent
            // failures give dashboard-status-warning.
            return count switch
            {
                0 => "dashboard-status-success",
                <= 3 => "dashboard-status-warning",
                _ => "dashboard-status-danger"
            };
        }

        public static string GetHangfireTileTextClass(long enqueuedJobs, int failedJobsLast30Minutes)
        {
            // Danger is checked before warning. 12 enqueued with 0 failures gives text-danger, 5
            // enqueued with 0 failures gives text-warning, and 3 enqueued with 0 failures gives
            // text-success. These limits match the two badge methods.
            if (enqueuedJobs > 10 || failedJobsLast30Minutes >= 4)
            {
                return "text-danger";
            }

            if (enqueuedJobs >= 4 || failedJobsLast30Minutes >= 1)
            {
                return "text-warning";
            }

            return "text-success";
        }
    }
}
