/*
 * Checks two network series, in-session latency in milliseconds and UDP packet loss as a
 * percentage, and yields up to two issues with latency first. The checks are independent, so a
 * missing or non-breaching latency series does not stop the packet-loss check. Each follows the
 * same steps: a presence check, a meaningful-breach test, severity from the high and critical
 * thresholds, and one issue with inclusive threshold evidence.
 */
namespace Models.WorkspaceAdvisor.Rules;

public sealed class NetworkQualityRule : IWorkSpaceAdvisorRule
{
    public IEnumerable<WorkSpaceAdvisorIssue> Evaluate(
        IReadOnlyDictionary<string, MetricSeries> metrics,
        IReadOnlyList<AdvisorContributor> contributors,
        WorkSpaceAdvisorOptions options)
    {
        // Because && short-circuits, HasMeaningfulBreach is called only when TryGet has found the
        // series.
        if (AdvisorRuleHelpers.TryGet(metrics, "InSessionLatency", out var latency) &&
            AdvisorRuleHelpers.HasMeaningfulBreach(latency, options.LatencyHighMilliseconds, options.SustainedBreachPercentage))
        {
            var severity = AdvisorRuleHelpers.SeverityFromSustainedBreach(
                latency,
                options.LatencyHighMilliseconds,
                options.LatencyCriticalMilliseconds,
                options.SustainedBreachPercentage);

            // Latency figures print with a ms unit, so a maximum of 250.127 shows as 250.13 ms.
            yield return new WorkSpaceAdvisorIssue
            {
                Category = AdvisorIssueCategory.Latency,
                Severity = severity,
                Title = "High in-session latency detected",
                Summary = "The user's WorkSpace session has experienced elevated round-trip latency, which can cause typing delay, slow screen updates, or poor interactive performance.",
                Recommendation = "Check the user's local network, VPN path, Wi-Fi quality, ISP route, protocol selection, and Region proximity. If multiple users are affected, review directory, subnet, firewall, proxy, and network egress paths.",
                TechnicalDetail = $"Latency maximum was {latency.Maximum:0.##} ms and average was {latency.Average:0.##} ms.",
                Evidence =
                [
                    AdvisorRuleHelpers.BuildEvidence(latency, options.LatencyHighMilliseconds, x => x >= options.LatencyHighMilliseconds)
                ]
            };
        }

        // An if block rather than yield break is used here, so this check still runs when the
        // latency block was skipped.
        if (AdvisorRuleHelpers.TryGet(metrics, "UDPPacketLossRate", out var packetLoss) &&
            AdvisorRuleHelpers.HasMeaningfulBreach(packetLoss, options.PacketLossHighPercent, options.SustainedBreachPercentage))
        {
            var severity = AdvisorRuleHelpers.SeverityFromSustainedBreach(
                packetLoss,
                options.PacketLossHighPercent,
                options.PacketLossCriticalPercent,
                options.SustainedBreachPercentage);

            // A packet-loss maximum of 2.5 and an average of 0.333 print as 2.5% and 0.33%.
            yield return new WorkSpaceAdvisorIssue
            {
                Category = AdvisorIssueCategory.PacketLoss,
                Severity = severity,
                Title = "UDP packet loss detected",
                Summary = "Packet loss was detected during the session. This can cause poor responsiveness, visual artefacts, disconnects, or degraded audio/video quality.",
                Recommendation = "Check Wi-Fi stability, VPN tunnelling, firewall inspection, UDP restrictions, proxy paths, and client network quality. Where possible, test from a wired connection or alternate network.",
                TechnicalDetail = $"Packet loss maximum was {packetLoss.Maximum:0.##}% and average was {packetLoss.Average:0.##}%.",
                Evidence =
                [
                    AdvisorRuleHelpers.BuildEvidence(packetLoss, options.PacketLossHighPercent, x => x >= options.PacketLossHighPercent)
                ]
            };
        }
    }
}
