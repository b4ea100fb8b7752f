// Replacement for AWSSDK.BedrockAgentRuntime (not served here): InvokeAgent's request, streamed response, event types and exceptions.
using Amazon.Runtime;
using Amazon.Runtime.EventStreams;

namespace Amazon.BedrockAgentRuntime.Model
{
    public class InvokeAgentRequest : AmazonWebServiceRequest
    {
        public string AgentAliasId { get; set; }
        public string AgentId { get; set; }
        public bool? EnableTrace { get; set; }
        public bool? EndSession { get; set; }
        public string InputText { get; set; }
        public string SessionId { get; set; }
    }

    public class InvokeAgentResponse : AmazonWebServiceResponse, IDisposable
    {
        public ResponseStream Completion { get; set; }
        public string ContentType { get; set; }
        public string SessionId { get; set; }

        public void Dispose() => Completion?.Dispose();
    }

    /// <summary>The agent's event stream: payload chunks (and trace parts when asked for), read with await foreach.</summary>
    public class ResponseStream : IAsyncEnumerable<IEventStreamEvent>, IDisposable
    {
        private readonly IReadOnlyList<IEventStreamEvent> _events;

        public ResponseStream(IReadOnlyList<IEventStreamEvent> events) => _events = events;

        /// <summary>
        /// This replays the constructor's list one event per yield, so each enumeration restarts at
        /// the first event, and Dispose does nothing. The SDK's stream reads events once from the
        /// HTTP response.
        /// </summary>
        public async IAsyncEnumerator<IEventStreamEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            foreach (var e in _events)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
                yield return e;
            }
        }

        public void Dispose()
        {
        }
    }

    public class PayloadPart : IEventStreamEvent
    {
        public MemoryStream Bytes { get; set; }
    }

    public class Trace
    {
        /// <summary>
        /// The SDK's Trace has no Note property; it holds typed parts such as OrchestrationTrace.
        /// </summary>
        public string Note { get; set; }
    }

    public class TracePart : IEventStreamEvent
    {
        public string AgentAliasId { get; set; }
        public string AgentId { get; set; }
        public string SessionId { get; set; }
        public Trace Trace { get; set; }
    }

    public class ResourceNotFoundException : AmazonBedrockAgentRuntimeException
    {
        public ResourceNotFoundException(string message) : base(message) { }

        public ResourceNotFoundException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class ValidationException : AmazonBedrockAgentRuntimeException
    {
        public ValidationException(string message) : base(message) { }

        public ValidationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
