// Replacement for AWSSDK.BedrockRuntime (not served here): InvokeModel, its request/response/exception types, and
// its rule on the AWS stand-in — NOT a language model (none can be had here): the model must be one the region's
// BedrockModels holds, and a chat-completions body ("messages") is answered in the chat-completions shape with the
// first of that model's answers whose keywords the last user message holds; token counts are the text's length in
// characters / 4, rounded up.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Amazon.BedrockRuntime.Model;
using Amazon.Runtime;
using AwsStandIn;

namespace AwsStandIn
{
    /// <summary>A foundation model the region offers, with the answers it gives.</summary>
    public class StandInModel
    {
        public string ModelId { get; set; }
        public List<StandInAnswer> Answers { get; set; } = new();
    }

    public partial class RegionState
    {
        public List<StandInModel> BedrockModels { get; set; } = new();
    }
}

namespace Amazon.BedrockRuntime
{
    public partial interface IAmazonBedrockRuntime
    {
        Task<InvokeModelResponse> InvokeModelAsync(InvokeModelRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonBedrockRuntimeClient
    {
        public Task<InvokeModelResponse> InvokeModelAsync(InvokeModelRequest request, CancellationToken cancellationToken = default) =>
            Call(r =>
            {
                // The request's Accept and ContentType are never read, and the reply is always
                // application/json, while the service receives both as headers.
                if (string.IsNullOrEmpty(request.ModelId) || request.Body == null)
                    throw StandInErrors.Make<ValidationException>("ModelId and Body are required.", "ValidationException");
                var model = r.BedrockModels.FirstOrDefault(m => m.ModelId == request.ModelId)
                    ?? throw StandInErrors.Make<ValidationException>("The provided model identifier is invalid.", "ValidationException");

                JsonNode body;
                try
                {
                    body = JsonNode.Parse(Encoding.UTF8.GetString(request.Body.ToArray()));
                }
                catch (JsonException)
                {
                    throw StandInErrors.Make<ValidationException>("Malformed input request: the body is not JSON.", "ValidationException");
                }

                if (body?["messages"] is not JsonArray messages)
                    throw StandInErrors.Make<ValidationException>("Malformed input request: the stand-in answers chat-completions bodies (\"messages\") only.", "ValidationException");

                string Text(JsonNode m) => m?["content"] switch
                {
                    JsonValue v when v.TryGetValue<string>(out var s) => s,
                    JsonArray parts => string.Join(" ", parts.Select(p => p?["text"]?.GetValue<string>()).Where(s => s != null)),
                    _ => string.Empty
                };

                // prompt_tokens counts the text of every message of any role, joined by newlines.
                // For example, "Hi" and "Hello" make 8 characters, and (8 + 3) / 4 = 2.
                var prompt = string.Join("\n", messages.Select(Text));
                var question = Text(messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user"));
                var reply = StandInAnswer.Pick(model.Answers, question)
                    ?? throw StandInErrors.Make<ValidationException>($"The AWS stand-in's model {request.ModelId} holds no answer for this input.", "ValidationException");
                int Tokens(string s) => (s.Length + 3) / 4;

                // Only these fields are filled. Any other body field besides "messages", such as
                // max_tokens or temperature, is never read.
                var answer = new JsonObject
                {
                    ["id"] = StandInState.NewId("chatcmpl-"),
                    ["object"] = "chat.completion",
                    ["model"] = request.ModelId,
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0,
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
                        ["finish_reason"] = "stop"
                    }),
                    ["usage"] = new JsonObject
                    {
                        ["prompt_tokens"] = Tokens(prompt),
                        ["completion_tokens"] = Tokens(reply),
                        ["total_tokens"] = Tokens(prompt) + Tokens(reply)
                    }
                };
                return new InvokeModelResponse
                {
                    Body = new MemoryStream(Encoding.UTF8.GetBytes(answer.ToJsonString())),
                    ContentType = "application/json",
                    HttpStatusCode = System.Net.HttpStatusCode.OK
                };
            }, cancellationToken);
    }
}

namespace Amazon.BedrockRuntime.Model
{
    public class InvokeModelRequest : AmazonWebServiceRequest
    {
        public string Accept { get; set; }
        public MemoryStream Body { get; set; }
        public string ContentType { get; set; }
        public string ModelId { get; set; }
    }

    public class InvokeModelResponse : AmazonWebServiceResponse
    {
        public MemoryStream Body { get; set; }
        public string ContentType { get; set; }
    }

    public class ValidationException : AmazonBedrockRuntimeException
    {
        public ValidationException(string message) : base(message) { }

        public ValidationException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
