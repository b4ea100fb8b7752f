// AWS stand-in for Bedrock agents — NOT a language model (none can be had here): InvokeAgent answers, in the streamed shape its caller reads, with the first of the agent's answers (held in the state) whose keywords the input text holds.
using System.Text;
using Amazon.BedrockAgentRuntime.Model;
using Amazon.Runtime.EventStreams;

namespace AwsStandIn
{
    /// <summary>An agent the stand-in answers for, with its alias ids and the answers it gives.</summary>
    public class StandInAgent
    {
        public string AgentId { get; set; }
        public List<string> AliasIds { get; set; } = new();
        public List<StandInAnswer> Answers { get; set; } = new();
    }

    public partial class RegionState
    {
        public List<StandInAgent> BedrockAgents { get; set; } = new();
    }
}

namespace Amazon.BedrockAgentRuntime
{
    using AwsStandIn;

    public partial interface IAmazonBedrockAgentRuntime
    {
        Task<InvokeAgentResponse> InvokeAgentAsync(InvokeAgentRequest request, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// InvokeAgent: the agent and alias must be listed in the region's BedrockAgents
    /// (ResourceNotFoundException otherwise); AgentId, AgentAliasId and SessionId are required and
    /// InputText too unless EndSession. The reply is the first of the agent's answers whose keywords
    /// the input holds (ValidationException when none fits); it arrives as several PayloadPart
    /// chunks, plus one TracePart when EnableTrace.
    /// </summary>
    public partial class AmazonBedrockAgentRuntimeClient
    {
        public Task<InvokeAgentResponse> InvokeAgentAsync(InvokeAgentRequest request, CancellationToken cancellationToken = default) =>
            Call(r =>
            {
                if (string.IsNullOrEmpty(request.AgentId) || string.IsNullOrEmpty(request.AgentAliasId) || string.IsNullOrEmpty(request.SessionId))
                    throw StandInErrors.Make<ValidationException>("AgentId, AgentAliasId and SessionId are required.", "ValidationException");
                if (string.IsNullOrEmpty(request.InputText) && request.EndSession != true)
                    throw StandInErrors.Make<ValidationException>("InputText is required.", "ValidationException");
                var agent = r.BedrockAgents.FirstOrDefault(a => a.AgentId == request.AgentId);
                if (agent == null || !(agent.AliasIds ?? new List<string>()).Contains(request.AgentAliasId))
                    throw StandInErrors.Make<ResourceNotFoundException>($"Failed to retrieve resource because it doesn't exist: agent {request.AgentId}, alias {request.AgentAliasId}.", "ResourceNotFoundException", System.Net.HttpStatusCode.NotFound);

                var reply = request.EndSession == true && string.IsNullOrEmpty(request.InputText)
                    ? ""
                    : StandInAnswer.Pick(agent.Answers, request.InputText)
                      ?? throw StandInErrors.Make<ValidationException>($"The AWS stand-in's agent {request.AgentId} holds no answer for this input.", "ValidationException");
                var events = new List<IEventStreamEvent>();
                if (request.EnableTrace == true)
                    events.Add(new TracePart { AgentId = request.AgentId, AgentAliasId = request.AgentAliasId, SessionId = request.SessionId, Trace = new Trace { Note = "stand-in: no orchestration steps were run" } });
                var bytes = Encoding.UTF8.GetBytes(reply);
                for (var i = 0; i < bytes.Length; i += 64)
                {
                    // Chunks are cut on character boundaries so that each decodes on its own.
                    var end = Math.Min(bytes.Length, i + 64);
                    while (end < bytes.Length && (bytes[end] & 0xC0) == 0x80) end--;
                    events.Add(new PayloadPart { Bytes = new MemoryStream(bytes, i, end - i) });
                    i = end - 64;
                }
                return new InvokeAgentResponse { Completion = new ResponseStream(events), ContentType = "application/json", SessionId = request.SessionId };
            }, cancellationToken);
    }
}
