/*
 * Defines the JSON exchanged with an LLM about one detected issue. WorkSpaceAdvisorLlmContext
 * bundles the time window, the issue as text, metric evidence, ranked suspect processes,
 * contributors and free-form notes, and WorkSpaceAdvisorLlmResponse is read back from the reply.
 * Every property carries an explicit JsonPropertyName, so the wire names stay fixed whatever
 * naming policy the serializer options set.
 */
using System.Text.Json.Serialization;

namespace Models.WorkspaceAdvisor.Llm;

public sealed partial class SuspectedProcessContributor
{
    /// <summary>
    /// Per-process aggregates sent to the model; maxima are whole numbers while averages are
    /// doubles, and memory is in bytes rather than the megabytes used by AdvisorContributor.
    /// </summary>
    [JsonPropertyName("processName")]
    public required string ProcessName { get; init; }

    [JsonPropertyName("username")]
    public string? Username { get; init; }

    [JsonPropertyName("sampleCount")]
    public int SampleCount { get; init; }

    [JsonPropertyName("maxProcessorUsage")]
    public int MaxProcessorUsage { get; init; }

    [JsonPropertyName("avgProcessorUsage")]
    public double AverageProcessorUsage { get; init; }

    [JsonPropertyName("maxMemoryBytes")]
    public long MaxMemoryBytes { get; init; }

    [JsonPropertyName("avgMemoryBytes")]
    public double AverageMemoryBytes { get; init; }

    [JsonPropertyName("maxProcessCount")]
    public int MaxProcessCount { get; init; }

    [JsonPropertyName("avgProcessCount")]
    public double AverageProcessCount { get; init; }
}

public sealed class AdvisorWindowContext
{
    /// <summary>
    /// The short key csp maps to CloudServiceProvider; together these fields name the resource and
    /// time range the evidence describes.
    /// </summary>
    [JsonPropertyName("csp")]
    public required string CloudServiceProvider { get; init; }

    [JsonPropertyName("service")]
    public required string ServiceName { get; init; }

    [JsonPropertyName("resourceType")]
    public required string ResourceType { get; init; }

    [JsonPropertyName("resourceId")]
    public required string ResourceId { get; init; }

    [JsonPropertyName("windowStartUtc")]
    public required DateTimeOffset WindowStartUtc { get; init; }

    [JsonPropertyName("windowEndUtc")]
    public required DateTimeOffset WindowEndUtc { get; init; }
}

public sealed class AdvisorIssueContext
{
    /// <summary>
    /// Category and severity travel as strings here, unlike the enums on WorkSpaceAdvisorIssue.
    /// </summary>
    [JsonPropertyName("detectedCategory")]
    public required string DetectedCategory { get; init; }

    [JsonPropertyName("detectedSeverity")]
    public required string DetectedSeverity { get; init; }

    [JsonPropertyName("detectedTitle")]
    public required string DetectedTitle { get; init; }

    [JsonPropertyName("deterministicSummary")]
    public required string DeterministicSummary { get; init; }

    [JsonPropertyName("recommendation")]
    public required string Recommendation { get; init; }
}

public sealed class WorkSpaceAdvisorLlmContext
{
    [JsonPropertyName("window")]
    public required AdvisorWindowContext Window { get; init; }

    [JsonPropertyName("issue")]
    public required AdvisorIssueContext Issue { get; init; }

    [JsonPropertyName("evidence")]
    public required List<MetricEvidence> Evidence { get; init; }

    /// <summary>
    /// Deterministically ranked contributors (top offenders only).
    /// This replaces raw process samples for LLM analysis.
    /// </summary>
    [JsonPropertyName("suspectedOffenders")]
    public required List<SuspectedProcessContributor> SuspectedOffenders { get; set; }

    [JsonPropertyName("contributors")]
    public required List<AdvisorContributor> Contributors { get; init; }

    /// <summary>
    /// Like SuspectedOffenders, Notes has a setter rather than init, so it can be replaced after
    /// the context is built; it starts empty.
    /// </summary>
    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = new();
}

public sealed class WorkSpaceAdvisorLlmResponse
{
    /// <summary>
    /// Each list goes through FlexibleStringListJsonConverter, so a field sent as one string, a
    /// mixed array or an object still lands as a list, and null becomes an empty list.
    /// </summary>
    [JsonPropertyName("possibleCauses")]
    [JsonConverter(typeof(FlexibleStringListJsonConverter))]
    public List<string> PossibleCauses { get; set; } = new();

    [JsonPropertyName("recommendedActions")]
    [JsonConverter(typeof(FlexibleStringListJsonConverter))]
    public List<string> RecommendedActions { get; set; } = new();

    [JsonPropertyName("additionalObservations")]
    [JsonConverter(typeof(FlexibleStringListJsonConverter))]
    public List<string> AdditionalObservations { get; set; } = new();
}
