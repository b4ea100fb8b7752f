using System.Linq;
using Models.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.WorkspaceHealth
{
    /// <summary>
    /// Builds the explanation only from the summary's fields, without external calls, and returns
    /// an already-completed task via Task.FromResult.
    /// </summary>
    public class RuleBasedAnomalyExplanationService : IAnomalyExplanationService
    {
        public Task<string> ExplainAsync(string question, WorkspaceHealthSummary s)
        {
            // A null summary returns a fixed apology and ignores the question.
            if (s == null)
                return Task.FromResult("I couldn't retrieve any performance data for this WorkSpace in the selected time window.");

            // Parts are collected in order: question echo, assessment, then verdict. The verdict
            // is always added.
            var parts = new List<string>();

            // Echo the user question, lightly
            if (!string.IsNullOrWhiteSpace(question))
                parts.Add($"You asked: \"{question.Trim()}\".");

            // Use the overall assessment
            if (!string.IsNullOrWhiteSpace(s.OverallAssessment))
                parts.Add(s.OverallAssessment);

            // Wrap it in a culprit / no-issue statement
            if (s.HasPerformanceIssue)
                parts.Add("Overall, this suggests the WorkSpace is currently experiencing performance issues.");
            else
                parts.Add("Overall, there are no strong signs of a performance issue in this window.");

            // Blank parts are dropped before joining with single spaces. For example, a blank
            // question and assessment leave only the verdict sentence.
            return Task.FromResult(string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p))));
        }
    }
}
