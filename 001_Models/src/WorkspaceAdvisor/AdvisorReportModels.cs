/*
 * Holds the data shapes of a WorkSpace health check and one JSON converter they use. Samples
 * arrive as MetricSeries of timestamped MetricPoint values, whose statistics and percentage
 * helpers feed the advisor rules. A rule that finds a problem emits a WorkSpaceAdvisorIssue
 * carrying MetricEvidence and AdvisorContributor entries, and a WorkSpaceAdvisorReport gathers the
 * issues. MetricSpikeWindow and ProcessEvidenceSummary narrow attention to the time ranges and
 * processes around a breach. WorkSpaceAdvisorOptions supplies the thresholds the rules compare
 * against, and WorkSpaceAdvisorRequest names the WorkSpace and the span to inspect.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Models.WorkspaceAdvisor
{
    /// <summary>
    /// Result for one WorkSpace between StartTimeUtc and EndTimeUtc; Issues starts as an empty
    /// list, so a report with nothing found is valid and HasIssues reads false.
    /// </summary>
    public sealed class WorkSpaceAdvisorReport
    {
        public required string WorkspaceId { get; init; }
        public required DateTimeOffset StartTimeUtc { get; init; }
        public required DateTimeOffset EndTimeUtc { get; init; }
        public List<WorkSpaceAdvisorIssue> Issues { get; init; } = new();
        public bool HasIssues => Issues.Count > 0;
    }

    public sealed class WorkSpaceAdvisorIssue
    {
        public required AdvisorIssueCategory Category { get; init; }
        public required AdvisorSeverity Severity { get; init; }
        public required string Title { get; init; }
        public required string Summary { get; init; }
        public required string Recommendation { get; init; }
        public string? TechnicalDetail { get; init; }
        public List<MetricEvidence> Evidence { get; init; } = new();
        public List<AdvisorContributor> Contributors { get; init; } = new();
    }

    /// <summary>
    /// One source blamed for an issue; the CPU and memory figures are nullable so a contributor can
    /// be listed without statistics, while SampleCount and MaxProcessCount default to zero.
    /// </summary>
    public sealed class AdvisorContributor
    {
        public required string Type { get; init; }
        public required string Name { get; init; }
        public string? Username { get; init; }
        public required string Summary { get; init; }

        public double? AverageCpuPercent { get; init; }
        public double? MaxCpuPercent { get; init; }
        public double? AverageMemoryMb { get; init; }
        public double? MaxMemoryMb { get; init; }

        public int SampleCount { get; init; }
        public int MaxProcessCount { get; init; }

        public DateTimeOffset? FirstSeenUtc { get; init; }
        public DateTimeOffset? LastSeenUtc { get; init; }
    }

    public sealed class MetricEvidence
    {
        public required string MetricName { get; init; }

        /// <summary>
        /// Required but nullable: BuildEvidence copies these from MetricSeries, which yields null
        /// for a series with no points, so the initializer must still set them, even to null.
        /// </summary>
        public required double? Average { get; init; }
        public required double? Maximum { get; init; }

        public required int SampleCount { get; init; }
        public required int BreachingSampleCount { get; init; }

        public required double Threshold { get; init; }
        public required string Unit { get; init; }
    }

        /// <summary>
        /// Time series for one named metric; every statistic below is recomputed from Points on
        /// each access, so reading Average twice enumerates the list twice.
        /// </summary>
        public sealed class MetricSeries
    {
        public required string MetricName { get; init; }
        public required string Unit { get; init; }
        public List<MetricPoint> Points { get; init; } = new();

        public bool HasData => Points.Count > 0;

        /// <summary>
        /// Null rather than zero on an empty series, because LINQ Average, Max and Min throw on an
        /// empty sequence and zero would read as a real sample.
        /// </summary>
        public double? Average =>
            HasData
                ? Points.Average(x => x.Value)
                : null;

        public double? Maximum =>
            HasData
                ? Points.Max(x => x.Value)
                : null;

        public double? Minimum =>
            HasData
                ? Points.Min(x => x.Value)
                : null;

        public int CountWhere(Func<double, bool> predicate)
            => Points.Count(x => predicate(x.Value));

        /// <summary>
        /// Share of matching points on a 0–100 scale: 288 points with 72 matches gives 72 / 288 *
        /// 100 = 25. An empty series returns 0 instead of dividing by zero.
        /// </summary>
        public double PercentageWhere(Func<double, bool> predicate)
            => Points.Count == 0
                ? 0
                : ((double)CountWhere(predicate) / Points.Count) * 100d;
    }

    public sealed class MetricPoint
    {
        public required DateTimeOffset TimestampUtc { get; init; }
        public required double Value { get; init; }
    }

    /// <summary>
    /// Reads a JSON value that may be null, a single string, an array or an object into a
    /// List&lt;string&gt;, and always writes a plain array of strings.
    /// </summary>
    public sealed class FlexibleStringListJsonConverter : JsonConverter<List<string>>
    {
        public override List<string> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return new List<string>();
            }

            // A lone string becomes a one-item list; blank or whitespace-only text becomes an
            // empty list, and a JSON null above likewise gives an empty list rather than null.
            if (reader.TokenType == JsonTokenType.String)
            {
                var value = reader.GetString();

                return string.IsNullOrWhiteSpace(value)
                    ? new List<string>()
                    : new List<string> { value };
            }

            // Reads items until EndArray: non-blank strings are kept, null items are dropped, and
            // any other item, such as a number or nested object, is stored as its JsonElement
            // text.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                var result = new List<string>();

                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        return result;
                    }

                    if (reader.TokenType == JsonTokenType.String)
                    {
                        var value = reader.GetString();

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            result.Add(value);
                        }
                    }
                    else if (reader.TokenType != JsonTokenType.Null)
                    {
                        // ParseValue consumes the whole item, leaving the reader on its last
                        // token, so the next Read moves past it instead of walking into a nested
                        // object's properties.
                        using var document = JsonDocument.ParseValue(ref reader);
                        result.Add(document.RootElement.ToString());
                    }
                }
            }

            // An object is kept as one list item holding its whole JSON text rather than being
            // split into fields.
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                using var document = JsonDocument.ParseValue(ref reader);

                return new List<string>
                {
                    document.RootElement.ToString()
                };
            }

            // Numbers, booleans and any other token at the top level are rejected with a
            // JsonException.
            throw new JsonException(
                $"Unable to convert token {reader.TokenType} to List<string>.");
        }

        public override void Write(
            Utf8JsonWriter writer,
            List<string> value,
            JsonSerializerOptions options)
        {
            writer.WriteStartArray();

            foreach (var item in value)
            {
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
        }
    }

        /// <summary>
        /// One merged run of breaching samples, as built by MetricSpikeWindowService; StartUtc and
        /// EndUtc already include the buffer, while MaximumValue, AverageValue and SampleCount
        /// cover only the breaching points.
        /// </summary>
        public sealed class MetricSpikeWindow
    {
        public required string MetricName { get; init; }
        public required AdvisorIssueCategory Category { get; init; }

        public required DateTimeOffset StartUtc { get; init; }
        public required DateTimeOffset EndUtc { get; init; }

        public required double Threshold { get; init; }
        public required double MaximumValue { get; init; }
        public required double AverageValue { get; init; }
        public required int SampleCount { get; init; }
    }

        public sealed class ProcessEvidenceSummary
        {
            public required string RelatedIssueCategory { get; init; }
            public required DateTimeOffset WindowStartUtc { get; init; }
            public required DateTimeOffset WindowEndUtc { get; init; }

            public List<ProcessContributorSummary> TopCpuProcesses { get; init; } = new();
            public List<ProcessContributorSummary> TopMemoryProcesses { get; init; } = new();

            public List<Models.WorkspaceAdvisor.Llm.SuspectedProcessContributor> SuspectedContributors { get; init; } = new();

            public string? InterpretationHint { get; init; }
        }

    /// <summary>
    /// Configurable thresholds used by the WorkSpaces Advisor rules.
    /// These are intentionally operational thresholds rather than sizing thresholds.
    /// They are used to identify conditions worth investigating further.
    /// </summary>
    public sealed class WorkSpaceAdvisorOptions
    {
        public double CpuHighPercent { get; init; } = 75;
        public double CpuCriticalPercent { get; init; } = 90;

        public double CpuContributorThresholdPercent { get; init; } = 50;

        public double MemoryHighPercent { get; init; } = 75;
        public double MemoryCriticalPercent { get; init; } = 90;

        public double RootVolumeHighPercent { get; init; } = 75;
        public double RootVolumeCriticalPercent { get; init; } = 90;

        public double UserVolumeHighPercent { get; init; } = 75;
        public double UserVolumeCriticalPercent { get; init; } = 90;

        public double LatencyHighMilliseconds { get; init; } = 250;
        public double LatencyCriticalMilliseconds { get; init; } = 500;

        public double PacketLossHighPercent { get; init; } = 2;
        public double PacketLossCriticalPercent { get; init; } = 5;

        /// <summary>
        /// A share of samples on the same 0–100 scale as MetricSeries.PercentageWhere: with 20, a
        /// breach counts as sustained once at least one sample in five reaches the threshold.
        /// </summary>
        public double SustainedBreachPercentage { get; init; } = 20;

        // These thresholds are deliberately expressed as totals over the selected
        // investigation window. AWS often publishes gauges as 0 for a given minute and
        // 1 to report an event, so summing matches the way the collector writes points.
        public double ConnectionFailureMediumCount { get; init; } = 1;
        public double ConnectionFailureHighCount { get; init; } = 3;
        public double SessionDisconnectMediumCount { get; init; } = 3;
        public double SessionDisconnectHighCount { get; init; } = 10;
    }

    
    public sealed class WorkSpaceAdvisorRequest
    {
        public required string WorkspaceId { get; init; }
        /// <summary>
        /// The defaults ask for 72 hours at 5-minute resolution, which is 864 periods per metric.
        /// </summary>
        public TimeSpan LookbackPeriod { get; init; } = TimeSpan.FromHours(72);
        public TimeSpan MetricPeriod { get; init; } = TimeSpan.FromMinutes(5);
    }
}
