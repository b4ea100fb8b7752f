/*
 * Answers free-text questions about WorkSpace health. Each question is analysed first: an
 * estate_summary intent produces an estate-wide answer, otherwise one computer is chosen, either
 * from the request or by resolving candidates from the question text. A health summary is then
 * built over a bounded lookback window and passed to either the rule-based or the Bedrock
 * explanation engine. Unresolved or ambiguous lookups return Ok with Success false and a Mode
 * telling the client what to do next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Models.Dto;
using Services.WorkspaceHealth;

namespace WSM.Api
{
    [ApiController]
    [Route("api/anomaly-chat")]
    public class AnomalyChatController : ControllerBase
    {
        private readonly IWorkspaceHealthSummaryService _workspaceHealthSummaryService;
        private readonly IAnomalyExplanationService _ruleBased;
        private readonly IAnomalyExplanationService _bedrock;

        public AnomalyChatController(
            IWorkspaceHealthSummaryService workspaceHealthSummaryService,
            IEnumerable<IAnomalyExplanationService> explanationServices)
        {
            _workspaceHealthSummaryService = workspaceHealthSummaryService;
            // Engines are picked by concrete type name. Single throws unless exactly one
            // registered service has each name, so construction fails if either engine is missing
            // or duplicated.
            _ruleBased = explanationServices.Single(s => s.GetType().Name == "RuleBasedAnomalyExplanationService");
            _bedrock = explanationServices.Single(s => s.GetType().Name == "BedrockAnomalyExplanationService");
        }

        [HttpPost]
        public async Task<ActionResult<AnomalyChatResponse>> Chat([FromBody] AnomalyChatRequest request)
        {
            if (request == null)
                return BadRequest("Request is required.");

            // At least one of Question or ComputerName must be non-blank.
            if (string.IsNullOrWhiteSpace(request.Question) && string.IsNullOrWhiteSpace(request.ComputerName))
                return BadRequest("Question or computer must be supplied.");

            // Analysis runs even when a computer name is supplied, so an estate_summary intent
            // takes precedence over the named computer.
            QuestionAnalysisResult analysis =
                await _workspaceHealthSummaryService.AnalyseQuestionAsync(request.Question);

            if (string.Equals(analysis.Intent, "estate_summary", StringComparison.OrdinalIgnoreCase))
            {
                Models.Dto.EstateSummaryResult estateSummary =
                    await _workspaceHealthSummaryService.BuildEstateSummaryAsync(analysis);

                string answer =
                    await _workspaceHealthSummaryService.BuildEstateSummaryAnswerAsync(estateSummary, request.Question);

                var estateResponse = new AnomalyChatResponse
                {
                    Success = string.IsNullOrWhiteSpace(estateSummary.Error),
                    Mode = "estate_summary",
                    Answer = answer,
                    EstateSummary = estateSummary
                };

                return Ok(estateResponse);
            }

            string computerName = request.ComputerName;

            if (string.IsNullOrWhiteSpace(computerName))
            {
                var candidates = await _workspaceHealthSummaryService
                    .ResolveCandidatesAsync(request.Question);

                // No match gives Mode "noMatch" with an empty candidate list, not null.
                if (candidates.Count == 0)
                {
                    return Ok(new AnomalyChatResponse
                    {
                        Success = false,
                        Mode = "noMatch",
                        Answer = "I couldn't find any WorkSpaces matching that description.",
                        Candidates = new List<WorkspaceCandidateDto>()
                    });
                }

                // More than one match returns every candidate so the client can resend with a
                // chosen ComputerName.
                if (candidates.Count > 1)
                {
                    return Ok(new AnomalyChatResponse
                    {
                        Success = false,
                        Mode = "ambiguous",
                        Answer = "I found multiple possible WorkSpaces. Please choose one.",
                        Candidates = candidates
                    });
                }

                // Exactly one match is used and also written back into the request object.
                computerName = candidates[0].ComputerName;
                request.ComputerName = computerName;
            }

            // An absent value becomes 60, and anything outside 1 to 1440 is reset to 60. For
            // example, 2000 becomes 60, while 90 gives a window from now minus 90 minutes to now,
            // in UTC.
            var lookbackMinutes = request.LookbackMinutes.GetValueOrDefault(60);
            if (lookbackMinutes <= 0 || lookbackMinutes > 1440) lookbackMinutes = 60;

            var toUtc = DateTime.UtcNow;
            var fromUtc = toUtc.AddMinutes(-lookbackMinutes);

            var summary = await _workspaceHealthSummaryService.BuildSummaryAsync(
                computerName,
                fromUtc,
                toUtc);

            // Only "bedrock", in any letter case, selects Bedrock; any other value, including
            // null, falls back to the rule-based engine.
            var engine = string.Equals(request.Engine, "bedrock", StringComparison.OrdinalIgnoreCase)
                ? _bedrock
                : _ruleBased;

            string explanation =
                await engine.ExplainAsync(request.Question, summary);

            var response = new AnomalyChatResponse
            {
                Success = true,
                Mode = "answer",
                Answer = explanation,
                Summary = summary
            };

            return Ok(response);
        }

        /// <summary>
        /// Builds a plain-text answer from a summary: the echoed question, the overall assessment,
        /// an issue verdict, details of the latest anomaly and the heaviest process. A null summary
        /// returns a fixed no-data sentence.
        /// </summary>
        private static string BuildRuleBasedExplanation(
            string question,
            WorkspaceHealthSummary s)
        {
            if (s == null)
            {
                return "I couldn't retrieve any performance data for this WorkSpace in the selected time window.";
            }

            var parts = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(question))
            {
                parts.Add(
                    "You asked: \"" + question.Trim() + "\".");
            }

            if (!string.IsNullOrWhiteSpace(s.OverallAssessment))
            {
                parts.Add(s.OverallAssessment);
            }

            // Exactly one of the two verdict sentences is always added.
            if (s.HasPerformanceIssue)
            {
                parts.Add(
                    "Overall, this suggests the WorkSpace is currently experiencing performance issues.");
            }
            else
            {
                parts.Add(
                    "Overall, there are no strong signs of a performance issue in this window.");
            }

            if (s.Anomalies != null && s.Anomalies.Any())
            {
                // The latest anomaly is the one with the greatest DetectedUtc; its observed value
                // and an evidence note are added only when present.
                var latest = s.Anomalies
                    .OrderByDescending(a => a.DetectedUtc)
                    .First();

                parts.Add(
                    $"The most recent anomaly was on metric '{latest.Metric}' " +
                    $"with severity '{latest.Severity}' at {latest.DetectedUtc:u}.");

                if (latest.Observed.HasValue)
                {
                    parts.Add($"Observed value was {latest.Observed.Value}.");
                }

                if (!string.IsNullOrEmpty(latest.EvidenceJson))
                {
                    parts.Add(
                        "Additional technical evidence is available in the anomaly details.");
                }
            }

            if (s.TopProcesses != null && s.TopProcesses.Any())
            {
                // Ranks processes by average memory and breaks ties by CPU, with missing values
                // counted as 0. For example, 500 MB beats 300 MB even when the 300 MB process uses
                // more CPU.
                var topProc = s.TopProcesses
                    .OrderByDescending(p => p.AvgMemoryMb.GetValueOrDefault())
                    .ThenByDescending(p => p.AvgCpuPct.GetValueOrDefault())
                    .First();

                parts.Add(
                    $"The top resource-consuming process is {topProc.ProcessName}, " +
                    $"averaging about {topProc.AvgMemoryMb:F0} MB of memory " +
                    $"and {topProc.AvgCpuPct:F1}% CPU across ~{topProc.AvgProcessCount:F0} instances.");
            }

            // Blank parts are dropped and the rest are joined with single spaces.
            return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }
}
