/*
 * Turns a free-text question about workspaces into a structured WorkspaceQueryIntent by keyword
 * and regex matching on the lowercased text. BuildIntent creates the intent with empty
 * sub-objects, then runs scope, focus, time-range, anomaly-filter and process-filter detection in
 * that order, each step writing only its own part. Normalize then fills any gaps and clamps result
 * limits. Config word lists are matched as plain substrings, so a keyword inside a longer word
 * also counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Models.IntentEngine;

namespace Services.IntentEngine
{
    public class KeywordIntentEngine : IKeywordIntentEngine
    {
        /// <summary>
        /// Lists words that can follow "for" in ordinary phrasing, such as "for the last week", so
        /// they are not taken as usernames; they are compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> UsernameStopwords = new(StringComparer.OrdinalIgnoreCase)
        {
            "workspace",
            "workspaces",
            "the",
            "last",
            "this",
            "my",
            "all"
        };

        private readonly IntentKeywordConfig _config;

        public KeywordIntentEngine(IntentKeywordConfig config)
        {
            _config = config;
        }

        public WorkspaceQueryIntent BuildIntent(string question)
        {
            // Because the text is lowercased once here and Contains compares ordinally, a config
            // word containing capital letters never matches. A null question throws at this line.
            string q = question.ToLowerInvariant();

            var intent = new WorkspaceQueryIntent
            {
                TimeRange = new TimeRangeIntent(),
                AnomalyFilter = new AnomalyFilterIntent(),
                ProcessFilter = new ProcessFilterIntent()
            };

            DetectScope(q, intent);
            DetectFocus(q, intent);
            DetectTimeRange(q, intent.TimeRange);
            DetectAnomalyFilters(q, intent.AnomalyFilter);
            DetectProcessFilters(q, intent.ProcessFilter);
            Normalize(intent);

            return intent;
        }

        private void DetectScope(string q, WorkspaceQueryIntent intent)
        {
            var usernames = ExtractUserIdentifiers(q.ToLowerInvariant()).ToList();
            var workspaceIds = Regex.Matches(q, @"\bws-[a-z0-9]+\b", RegexOptions.IgnoreCase);

            // Workspace ids take priority over usernames. In "errors for ws-abc123" the "for" rule
            // also yields ws-abc123 as a username, but scope becomes ById, with ids deduplicated
            // ignoring case.
            if (workspaceIds.Count > 0)
            {
                intent.ScopeType = TargetScopeType.ById;
                intent.WorkspaceIds = workspaceIds
                    .Select(m => m.Value)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return;
            }

            if (usernames.Any())
            {
                intent.ScopeType = TargetScopeType.ByUsernames;
                intent.Usernames = usernames;
                return;
            }

            // When no ids or usernames are found, the scope ends up AllAccessible whether the text
            // holds all-workspace words, my-workspace words or neither.
            bool hasMyWorkspacesWords = _config.MyWorkspacesWords.Any(w => q.Contains(w));
            bool hasAllWorkspacesWords = _config.AllWorkspacesWords.Any(w => q.Contains(w));

            if (hasAllWorkspacesWords)
            {
                intent.ScopeType = TargetScopeType.AllAccessible;
                return;
            }

            if (hasMyWorkspacesWords)
            {
                intent.ScopeType = TargetScopeType.AllAccessible;
                return;
            }

            intent.ScopeType = TargetScopeType.AllAccessible;
        }


        private static IEnumerable<string> ExtractUserIdentifiers(string q)
        {
            var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Email
            foreach (Match m in Regex.Matches(q, @"\b[a-z0-9._%+-]+@[a-z0-9.-]+\.[a-z]{2,}\b", RegexOptions.IgnoreCase))
            {
                identifiers.Add(m.Value);
            }

            // Domain\user
            foreach (Match m in Regex.Matches(q, @"\b[a-z0-9._-]+\\[a-z0-9._-]+\b", RegexOptions.IgnoreCase))
            {
                identifiers.Add(m.Value);
            }

            // "for john.smith"
            var forMatch = Regex.Match(q, @"\bfor\s+([a-z0-9._\\@-]+)", RegexOptions.IgnoreCase);
            // Only the first "for" is examined, and a stopword candidate such as "for all" adds
            // nothing.
            if (forMatch.Success)
            {
                var candidate = forMatch.Groups[1].Value;
                if (!UsernameStopwords.Contains(candidate))
                    identifiers.Add(candidate);
            }

            return identifiers;
        }

        private void DetectFocus(string q, WorkspaceQueryIntent intent)
        {
            bool wantsAnomalies = _config.AnomalyWords.Any(w => q.Contains(w));
            bool wantsProcesses = _config.ProcessWords.Any(w => q.Contains(w));

            // Focus is Both when both kinds of words appear and also when neither does; only a
            // single kind narrows it.
            if (wantsAnomalies && wantsProcesses)
                intent.Focus = DataFocus.Both;
            else if (wantsAnomalies)
                intent.Focus = DataFocus.AnomaliesOnly;
            else if (wantsProcesses)
                intent.Focus = DataFocus.ProcessesOnly;
            else
                intent.Focus = DataFocus.Both;
        }

        private void DetectTimeRange(string q, TimeRangeIntent timeRange)
        {
            // Checks run from the shortest window to the longest and the first hit wins, so text
            // with both 24-hour and 30-day words gives last_24_hours. With no match, the window is
            // last_7_days.
            timeRange.Type = TimeRangeType.Relative;

            if (_config.Last24HoursWords.Any(w => q.Contains(w)))
            {
                timeRange.Relative = "last_24_hours";
                return;
            }

            if (_config.Last7DaysWords.Any(w => q.Contains(w)))
            {
                timeRange.Relative = "last_7_days";
                return;
            }

            if (_config.Last30DaysWords.Any(w => q.Contains(w)))
            {
                timeRange.Relative = "last_30_days";
                return;
            }

            timeRange.Relative = "last_7_days";
        }

        private void DetectAnomalyFilters(string q, AnomalyFilterIntent filter)
        {
            // In each group the earlier check wins: CPU over Memory, High over Medium over Low,
            // and Open over Closed. A group with no match leaves its property unset.
            if (_config.CpuWords.Any(w => q.Contains(w)))
                filter.MetricContains = "CPU";
            else if (_config.MemoryWords.Any(w => q.Contains(w)))
                filter.MetricContains = "Memory";

            if (_config.HighSeverityWords.Any(w => q.Contains(w)))
                filter.MinSeverity = "High";
            else if (_config.MediumSeverityWords.Any(w => q.Contains(w)))
                filter.MinSeverity = "Medium";
            else if (_config.LowSeverityWords.Any(w => q.Contains(w)))
                filter.MinSeverity = "Low";

            if (_config.OpenStatusWords.Any(w => q.Contains(w)))
                filter.StatusIn = "Open";
            else if (_config.ClosedStatusWords.Any(w => q.Contains(w)))
                filter.StatusIn = "Closed";

            // "top 5 anomalies" sets 5 here. Normalize later replaces 0, values above 50, or a
            // missing value with 10.
            var topMatch = Regex.Match(q, @"top\s+(\d+)\s+anomal");
            if (topMatch.Success && int.TryParse(topMatch.Groups[1].Value, out int topCount))
                filter.MaxResultsPerWorkspace = topCount;

            var scoreMatch = Regex.Match(q, @"score\s+(above|over|greater than)\s+([0-9]*\.?[0-9]+)");
            // "score above 0.75" gives 0.75; the invariant culture reads the dot as the decimal
            // point whatever the server locale.
            if (scoreMatch.Success && double.TryParse(scoreMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double minScore))
                filter.MinScore = minScore;
        }

        private void DetectProcessFilters(string q, ProcessFilterIntent filter)
        {
            var topMatch = Regex.Match(q, @"top\s+(\d+)\s+process", RegexOptions.IgnoreCase);
            if (topMatch.Success && int.TryParse(topMatch.Groups[1].Value, out int topCount))
                filter.MaxResultsPerWorkspace = topCount;

            // Heavy-usage words set a fixed floor of 50 percent, and the CPU and memory floors can
            // both apply at once.
            if (_config.CpuHeavyWords.Any(w => q.Contains(w)))
                filter.MinCpuPercent = 50.0;

            if (_config.MemoryHeavyWords.Any(w => q.Contains(w)))
                filter.MinMemoryPercent = 50.0;

            // "process" must be followed by whitespace, so "processes" does not match. A name
            // after "process" takes priority over a .exe name, which is used only when this
            // pattern fails.
            var processNameMatch = Regex.Match(q, @"\bprocess\s+([a-z0-9_.-]+)", RegexOptions.IgnoreCase);
            if (processNameMatch.Success)
            {
                filter.ProcessNameContains = processNameMatch.Groups[1].Value;
            }
            else
            {
                var exeMatch = Regex.Match(q, @"\b([a-z0-9_.-]+\.exe)\b", RegexOptions.IgnoreCase);
                if (exeMatch.Success)
                    filter.ProcessNameContains = exeMatch.Groups[1].Value;
            }
        }

        private void Normalize(WorkspaceQueryIntent intent)
        {
            // Guarantees non-null lists and filters for callers; nothing above sets ComputerNames,
            // so it is always filled here.
            intent.Usernames ??= new();
            intent.WorkspaceIds ??= new();
            intent.ComputerNames ??= new();
            intent.AnomalyFilter ??= new();
            intent.ProcessFilter ??= new();
            intent.TimeRange ??= new TimeRangeIntent
            {
                Type = TimeRangeType.Relative,
                Relative = "last_7_days"
            };

            // A result cap that is missing, zero, negative or over 50 becomes 10. No "top" phrase
            // gives 10, "top 20" keeps 20, and "top 80" becomes 10.
            if (!intent.AnomalyFilter.MaxResultsPerWorkspace.HasValue ||
                intent.AnomalyFilter.MaxResultsPerWorkspace <= 0 ||
                intent.AnomalyFilter.MaxResultsPerWorkspace > 50)
            {
                intent.AnomalyFilter.MaxResultsPerWorkspace = 10;
            }

            if (!intent.ProcessFilter.MaxResultsPerWorkspace.HasValue ||
                intent.ProcessFilter.MaxResultsPerWorkspace <= 0 ||
                intent.ProcessFilter.MaxResultsPerWorkspace > 50)
            {
                intent.ProcessFilter.MaxResultsPerWorkspace = 10;
            }

            if (intent.ScopeType == TargetScopeType.AllAccessible)
                intent.ScopeType = TargetScopeType.AllAccessible;
        }
    }
}
