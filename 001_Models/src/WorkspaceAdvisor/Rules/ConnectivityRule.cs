/*
 * Rule that turns three event-style metrics into issues: ConnectionFailure and SessionDisconnect
 * are judged by the total of their values over the window, Unhealthy by how many samples are above
 * zero. Evaluate is an iterator, so nothing is checked until the caller enumerates it, and it
 * yields zero to three issues, at most one per metric. A metric that is absent or has no points is
 * skipped through TryGet. Each evidence entry uses x > 0 as its breach test, so
 * BreachingSampleCount counts samples that recorded any event.
 */
namespace Models.WorkspaceAdvisor.Rules
{
    public sealed class ConnectivityRule : IWorkSpaceAdvisorRule
    {
        public IEnumerable<WorkSpaceAdvisorIssue> Evaluate(
            IReadOnlyDictionary<string, MetricSeries> metrics,
            IReadOnlyList<AdvisorContributor> contributors,
            WorkSpaceAdvisorOptions options)
        {
                        // With the defaults of 1 and 3, values 0, 1, 0, 1, 1 sum to 3 and give
                        // Critical, a sum of 1 or 2 gives High, and 0 raises nothing; the evidence
                        // records the medium count as its threshold.
                        if (AdvisorRuleHelpers.TryGet(metrics, "ConnectionFailure", out var connectionFailures))
            {
                // Summing rather than counting samples means one point with value 2 counts as two
                // failures; the :0 format in TechnicalDetail prints the sum with no decimals.
                var totalFailures = connectionFailures.Points.Sum(x => x.Value);

                if (totalFailures >= options.ConnectionFailureMediumCount)
                {
                    yield return new WorkSpaceAdvisorIssue
                    {
                        Category = AdvisorIssueCategory.Connectivity,
                        // Any connection failure within the investigation window is worth
                        // surfacing as High. Critical is reserved for repeated failures,
                        // which indicate the user cannot reliably connect at all.
                        Severity = totalFailures >= options.ConnectionFailureHighCount
                            ? AdvisorSeverity.Critical
                            : AdvisorSeverity.High,
                        Title = "Connection failures detected",
                        Summary = "The WorkSpace has recorded failed connection attempts during the investigation window.",
                        Recommendation = "Check whether the user can authenticate successfully, whether the WorkSpace is healthy, and whether network requirements are met. Review client version, MFA, trusted device rules, firewall/proxy rules, and directory health.",
                        TechnicalDetail = $"Total connection failures over the period: {totalFailures:0}.",
                        Evidence =
                        [
                            AdvisorRuleHelpers.BuildEvidence(
                                connectionFailures,
                                options.ConnectionFailureMediumCount,
                                x => x > 0)
                        ]
                    };
                }
            }

            // With the defaults of 3 and 10, a total of 5 disconnects gives High, 12 gives
            // Critical, and 2 raises nothing.
            if (AdvisorRuleHelpers.TryGet(metrics, "SessionDisconnect", out var sessionDisconnects))
            {
                var totalDisconnects = sessionDisconnects.Points.Sum(x => x.Value);

                if (totalDisconnects >= options.SessionDisconnectMediumCount)
                {
                    yield return new WorkSpaceAdvisorIssue
                    {
                        Category = AdvisorIssueCategory.Session,
                        Severity = totalDisconnects >= options.SessionDisconnectHighCount
                            ? AdvisorSeverity.Critical
                            : AdvisorSeverity.High,
                        Title = "Frequent session disconnects detected",
                        Summary = "The WorkSpace has recorded multiple session disconnects during the investigation window.",
                        Recommendation = "Compare disconnect times with latency and packet loss spikes. Check user network stability, VPN drops, sleep/hibernation behaviour, WorkSpaces client version, and local endpoint power settings.",
                        TechnicalDetail = $"Total session disconnects over the period: {totalDisconnects:0}.",
                        Evidence =
                        [
                            AdvisorRuleHelpers.BuildEvidence(
                                sessionDisconnects,
                                options.SessionDisconnectMediumCount,
                                x => x > 0)
                        ]
                    };
                }
            }

            // Unlike the two checks above, this counts samples rather than summing values, and a
            // single sample above zero is enough for a Critical issue, with a fixed evidence
            // threshold of 1.
            if (AdvisorRuleHelpers.TryGet(metrics, "Unhealthy", out var unhealthy))
            {
                var unhealthyCount = unhealthy.CountWhere(x => x > 0);

                if (unhealthyCount > 0)
                {
                    yield return new WorkSpaceAdvisorIssue
                    {
                        Category = AdvisorIssueCategory.Availability,
                        Severity = AdvisorSeverity.Critical,
                        Title = "WorkSpace reported unhealthy",
                        Summary = "The WorkSpace reported an unhealthy status during the investigation window.",
                        Recommendation = "Check WorkSpace state, reboot the WorkSpace if appropriate, confirm the instance is reachable, and review recent OS/application changes. If the unhealthy status persists, rebuild or contact AWS Support.",
                        TechnicalDetail = $"Unhealthy samples detected: {unhealthyCount}.",
                        Evidence =
                        [
                            AdvisorRuleHelpers.BuildEvidence(unhealthy, 1, x => x > 0)
                        ]
                    };
                }
            }
        }
    }
}
