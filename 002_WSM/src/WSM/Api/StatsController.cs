/*
 * Receives agent reports over HTTP POST and passes each one to the update queue for its kind of
 * record: stats, activity, startup metrics, crashes, application usage and processes. Each
 * endpoint checks ModelState and then calls EnqueueAsync. Any exception is written twice, once as
 * a tagged text line through the core service and once as a structured error log, and the caller
 * gets a 400. Process reports are first cut to at most five records by SelectProcessesForStorage.
 * It uses AddProcesses and AddIfNotSelected, which share one selected list and one key set built
 * by GetProcessKey.
 */
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using Models;
using Models.ApplicationCrashes;
using Models.ApplicationUsage;
using Models.Dto;
using Services;
using Services.AmazonWsm;
using Services.Api;

namespace WSM.Api
{
    [ApiController]
    [Route("api/[controller]")]
    public class StatsController : ControllerBase
    {
        /// <summary>
        /// Both services are wrapped in Lazy, and .Value is only read inside catch blocks, so they
        /// are resolved only when an endpoint fails.
        /// </summary>
        private readonly Lazy<ILoggingService> _loggingService;
        private readonly Lazy<IAmazonCoreService> _amazonCoreService;
        /// <summary>
        /// The controller only enqueues into these queues and never reads from them.
        /// </summary>
        private readonly StatsUpdateQueue _statsUpdateQueue;
        private readonly ActivityUpdateQueue _activityUpdateQueue;
        private readonly ProcessesUpdateQueue _processesUpdateQueue;
        private readonly StartupMetricsUpdateQueue _startupMetricsUpdateQueue;
        private readonly ApplicationUsageUpdateQueue _applicationUsageUpdateQueue;
        private readonly ApplicationCrashUpdateQueue _applicationCrashUpdateQueue;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="amazonCoreService"></param>
        /// <param name="loggingService"></param>
        /// <param name="statsUpdateQueue"></param>
        /// <param name="activityUpdateQueue"></param>
        /// <param name="startupMetricsUpdateQueue"></param>
        /// <param name="processesUpdateQueue"></param>
        /// <param name="applicationUsageUpdateQueue"></param>
        /// <param name="applicationCrashUpdateQueue"></param>
        public StatsController(Lazy<ILoggingService> loggingService, Lazy<IAmazonCoreService> amazonCoreService,
                               StatsUpdateQueue statsUpdateQueue, ActivityUpdateQueue activityUpdateQueue,
                              StartupMetricsUpdateQueue startupMetricsUpdateQueue, ProcessesUpdateQueue processesUpdateQueue,
                               ApplicationUsageUpdateQueue applicationUsageUpdateQueue,
                               ApplicationCrashUpdateQueue applicationCrashUpdateQueue)
        {
            _loggingService = loggingService;
            _amazonCoreService = amazonCoreService;
            _statsUpdateQueue = statsUpdateQueue;
            _activityUpdateQueue = activityUpdateQueue;
            _startupMetricsUpdateQueue = startupMetricsUpdateQueue;
            _processesUpdateQueue = processesUpdateQueue;
            _applicationUsageUpdateQueue = applicationUsageUpdateQueue;
            _applicationCrashUpdateQueue = applicationCrashUpdateQueue;
        }

        #region "POST"

        /// <summary>
        /// post workspace stats
        /// the agent uses this method to post stats for the workspace
        /// </summary>
        /// <param name="model"></param>
        /// <param name="ct">cancellation token</param>
        /// <returns></returns>
        [HttpPost("Post")]
        public async Task<IActionResult> Post(Stat model, CancellationToken ct = default)
        {
            //check model is valid
            if (!ModelState.IsValid)
            {
                // An invalid bound model sends back its validation errors before anything is
                // queued or stamped.
                return BadRequest(ModelState);
            }
            // Updatetime is overwritten with the server's local clock before the enqueue, so any
            // time value sent by the agent is discarded.
            try
            {
                //set the update time
                model.Updatetime = DateTime.Now;

                await _statsUpdateQueue.EnqueueAsync(model, ct);
            }
            catch (Exception ex)
            {
                // The client gets an empty 400 with no detail; the cause is only in the file line
                // and the error log.
                _amazonCoreService.Value.WriteToFile($"SC32 error {ex.Message} {DateTime.Now}");
                _loggingService.Value.CreateErrorLog(ex.Message, "StatController", nameof(Post),
                    LoggingSeverity.Error, ex, LogSource.ApiEndpoint);
                return BadRequest();
            }
            return Ok();
        }




        /// <summary>
        /// A test
        /// </summary>
        /// <returns></returns>
        [HttpGet("Test")]
        public async Task<IActionResult> Test()
        {
            // Returns 200 without touching any service or queue.
            return Ok();
        }

        /// <summary>
        /// post a workspace activity record from the agent
        /// </summary>
        /// <param name="model"></param>
        /// <param name="ct">cancellation token</param>
        /// <returns></returns>
        [HttpPost("PostActivity")]
        public async Task<IActionResult> PostActivity(WorkspaceActivity model, CancellationToken ct = default)
        {
            //check model is valid
            if (ModelState.IsValid)
            {
                // Unlike Post, an invalid model is not rejected here: the enqueue is skipped and
                // control falls through to Ok, so the caller gets 200 with nothing queued.
                try
                {
                    await _activityUpdateQueue.EnqueueAsync(model, ct);
                }
                catch (Exception ex)
                {
                    _amazonCoreService.Value.WriteToFile("SC77 error " + ex.Message + " " + DateTime.Now);
                    _loggingService.Value.CreateErrorLog(ex.Message, "StatController", nameof(PostActivity),
                    LoggingSeverity.Error, ex, LogSource.ApiEndpoint);
                    return BadRequest("Unable to update activity");
                }
            }
            return Ok();
        }


        /// <summary>
        /// post a workspace startup metric from the agent
        /// </summary>
        /// <param name="model"></param>
        /// <param name="ct">cancellation token</param>
        /// <returns></returns>
        [HttpPost("PostStartupMetrics")]
        public async Task<IActionResult> PostStartupMetrics(WorkspaceStartupMetric model, CancellationToken ct = default)
        {
            //check model is valid
            if (ModelState.IsValid)
            {
                // As in PostActivity, an invalid model skips the enqueue and still reaches Ok.
                try
                {
                    await _startupMetricsUpdateQueue.EnqueueAsync(model, ct);
                }
                catch (Exception ex)
                {
                    _amazonCoreService.Value.WriteToFile("SC129 error " + ex.Message + " " + DateTime.Now);
                    _loggingService.Value.CreateErrorLog(ex.Message, "StatController", nameof(PostStartupMetrics),
                    LoggingSeverity.Error, ex, LogSource.ApiEndpoint);
                    return BadRequest("Unable to post startup metric");
                }
            }
            return Ok();
        }

        /// <summary>
        /// Crash records arrive as a list and are enqueued one awaited call at a time, in list
        /// order; an empty list queues nothing and returns 200.
        /// </summary>
        [HttpPost("PostApplicationCrashes")]
        public async Task<IActionResult> PostApplicationCrashes(List<ApplicationCrashRecord> model, CancellationToken ct = default)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                foreach (var record in model)
                {
                    // If one enqueue throws, the records before it stay queued and the rest are
                    // not, while the whole request gets a 400, so resending the list can queue the
                    // earlier records again.
                    await _applicationCrashUpdateQueue.EnqueueAsync(record, ct);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                _amazonCoreService.Value.WriteToFile($"SC158 error {ex.Message} {DateTime.Now}");
                _loggingService.Value.CreateErrorLog(ex.Message, nameof(StatsController), nameof(PostApplicationCrashes),
                    LoggingSeverity.Error, ex, LogSource.ApiEndpoint);
                return BadRequest("Unable to update application crashes");
            }
        }

        [HttpPost("PostApplicationUsage")]
        public async Task<IActionResult> PostApplicationUsage(ApplicationUsageSnapshot model, CancellationToken ct = default)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                await _applicationUsageUpdateQueue.EnqueueAsync(model, ct);
                // The acknowledgement echoes the snapshot's AgentRunId, UsageDate and Sequence,
                // and it is only built after the enqueue finished without an exception.
                var acknowledgement = new ApplicationUsageAcknowledgement
                {
                    AgentRunId = model.AgentRunId,
                    UsageDate = model.UsageDate,
                    Sequence = model.Sequence
                };
                return Ok(acknowledgement);
            }
            catch (Exception ex)
            {
                // The tag SC158 is shared with PostApplicationCrashes and PostProcesses, so only
                // the method name in the structured log tells these failures apart.
                _amazonCoreService.Value.WriteToFile($"SC158 error {ex.Message} {DateTime.Now}");
                _loggingService.Value.CreateErrorLog(ex.Message, nameof(StatsController), nameof(PostApplicationUsage),
                    LoggingSeverity.Error, ex, LogSource.ApiEndpoint);
                return BadRequest("Unable to update application usage");
            }
        }



        /// <summary>
        /// post processes (tasks) 
        /// the agent uses this method to post processes for the workspace
        /// </summary>
        /// <param name="model"></param>
        /// <param name="ct">cancellation token</param>
        /// <returns></returns>
        [HttpPost("PostProcesses")]
        public async Task<IActionResult> PostProcesses(AgentProcessContainer model, CancellationToken ct = default)
        {
            //check model is valid
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // Each selected process becomes one WorkSpaceProcess that joins report-level
                // fields (username, compute type, date, instance) with per-process fields; the
                // process's own Username is stored as ProcessUsername.
                var selectedProcesses = SelectProcessesForStorage(model.Processes);
                foreach (var record in selectedProcesses)
                {
                    var workSpaceProcess = new WorkSpaceProcess
                    {
                        Username = model.Username,
                        ComputeTypeName = model.ComputeTypeName,
                        CreatedDate = model.CreatedDate,
                        ProcessName = record.ProcessName,
                        ProcessCount = record.ProcessCount,
                        ProcessorUsage = record.ProcessorUsage,
                        MemoryUsage = record.MemoryUsage,
                        ProcessUsername = record.Username,
                        InstanceId = model.InstanceId,
                    };

                    // As with crashes, a failure partway through leaves the earlier processes
                    // queued while the request returns 400.
                    await _processesUpdateQueue.EnqueueAsync(workSpaceProcess, ct);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                _amazonCoreService.Value.WriteToFile($"SC158 error {ex.Message} {DateTime.Now}");
                _loggingService.Value.CreateErrorLog(ex.Message, nameof(StatsController), nameof(PostProcesses),
                    LoggingSeverity.Error, ex, LogSource.ApiEndpoint);
                return BadRequest("Unable to update WorkSpace processes");
            }
        }

        /// <summary>
        /// A null list, null entries and entries with a blank ProcessName are dropped before
        /// selection, and the result never holds more than five records.
        /// </summary>
        private static IReadOnlyList<AgentProcess> SelectProcessesForStorage(IEnumerable<AgentProcess>? processes)
        {
            var candidates = processes?.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.ProcessName)).ToList()
                ?? new List<AgentProcess>();

            // at most five processes are stored per report
            if (candidates.Count <= 5)
            {
                // Five or fewer valid entries are returned unsorted, in the agent's order; for
                // example three entries come back as those same three.
                return candidates;
            }

            // Two ranked top-five lists are built: by CPU with memory as tiebreak, and by memory
            // with CPU as tiebreak.
            var topCpuProcesses = candidates
                .OrderByDescending(x => x.ProcessorUsage)
                .ThenByDescending(x => x.MemoryUsage)
                .Take(5)
                .ToList();
            var topMemoryProcesses = candidates
                .OrderByDescending(x => x.MemoryUsage)
                .ThenByDescending(x => x.ProcessorUsage)
                .Take(5)
                .ToList();

            var selected = new List<AgentProcess>(5);
            var selectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively, so entries whose name and user differ only in
            // letter case count as one process, and only the first one reached is kept.
            var topMemoryKeys = topMemoryProcesses.Select(GetProcessKey).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Keep processes that rank in both the top CPU and the top memory sets first.
            foreach (var process in topCpuProcesses.Where(x => topMemoryKeys.Contains(GetProcessKey(x))))
            {
                // Entries from the CPU list whose key also appears in the memory list go in first,
                // in CPU order. Each list has at most five entries, so this step adds at most
                // five.
                AddIfNotSelected(process, selected, selectedKeys);
            }

            if (selected.Count >= 5)
            {
                return selected.Take(5).ToList();
            }

            var remaining = 5 - selected.Count;
            // The odd slot goes to CPU. With 2 overlaps, remaining is 3, giving 2 CPU slots and 1
            // memory slot; with no overlap, remaining is 5, giving 3 and 2.
            var cpuSlots = (remaining + 1) / 2;
            var memorySlots = remaining / 2;

            // Split the remaining slots between top CPU and top memory processes, then fill up to five.
            AddProcesses(topCpuProcesses, cpuSlots, selected, selectedKeys, 5);
            AddProcesses(topMemoryProcesses, memorySlots, selected, selectedKeys, 5);
            // Duplicate keys inside the top lists can leave slots unfilled, so both lists are
            // walked again and then every candidate in CPU order. The result has fewer than five
            // records only when the candidates hold fewer than five distinct keys.
            AddProcesses(topCpuProcesses.Concat(topMemoryProcesses), 5 - selected.Count, selected, selectedKeys, 5);
            AddProcesses(candidates.OrderByDescending(x => x.ProcessorUsage).ThenByDescending(x => x.MemoryUsage),
                5 - selected.Count, selected, selectedKeys, 5);

            return selected;
        }

        private static void AddProcesses(IEnumerable<AgentProcess> source, int numberToAdd, ICollection<AgentProcess> selected,
            ISet<string> selectedKeys, int maximumRecords)
        {
            // A zero or negative request returns at once; for example 5 - selected.Count is 0 once
            // the selection is full.
            if (numberToAdd <= 0)
            {
                return;
            }

            var addedCount = 0;
            foreach (var process in source)
            {
                // Two limits apply: the quota for this call, and the overall cap measured on the
                // whole selected collection, so records added by earlier calls count toward the
                // cap.
                if (selected.Count >= maximumRecords || addedCount >= numberToAdd)
                {
                    break;
                }

                // An entry whose key is already taken is skipped without using quota, so the loop
                // keeps moving down the source.
                if (AddIfNotSelected(process, selected, selectedKeys))
                {
                    addedCount++;
                }
            }
        }

        private static bool AddIfNotSelected(AgentProcess process, ICollection<AgentProcess> selected, ISet<string> selectedKeys)
        {
            var key = GetProcessKey(process);
            // HashSet.Add returns false for a key already present. The process is added to
            // selected only when its key is new, which keeps the list and the key set in step.
            if (!selectedKeys.Add(key))
            {
                return false;
            }

            selected.Add(process);
            return true;
        }

        private static string GetProcessKey(AgentProcess process)
        {
            return $"{process.ProcessName?.Trim()}\u001F{process.Username?.Trim()}";
        }

        #endregion



    }


}
