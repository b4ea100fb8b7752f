using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Amazon.BedrockRuntime.Model;
using Microsoft.EntityFrameworkCore;
using Models.AnomalyDetection;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;
using Services.Interfaces;

namespace Services;

/// <summary>
/// The chat bot's text-to-SQL step on Bedrock (InvokeModel, chat-completions body). The model is
/// told the columns of the tables the chat page allows (read from WsmContext's own model) and asked
/// for one JSON object shaped like BedrockSqlIntentResponse; a reply that is not such an object is
/// kept whole in SQLString, where the page's own parsing (SQL after the first SELECT/WITH, or a
/// "CLARIFY:" text) takes over. Token counts come from the reply's usage.
/// </summary>
public class AmazonBedrockService(
    IDbContextFactory<WsmContext> contextFactory,
    IAmazonClientFactory amazonClientFactory,
    ILoggingService loggingService) : IAmazonBedrockService
{
    /// <summary>
    /// The tables the chat page accepts in a query (ChatBotController checks the same list).
    /// </summary>
    public static readonly string[] QueryTables =
    {
        "Activities", "AnomalyAlerts", "AnomalyMetricAggregates", "Bundles", "CohortBands", "CostSummaries", "Directories",
        "DirectoryWorkspaces", "Hours", "Regions", "Stats", "Tags", "WorkspaceBaselines", "WorkspaceStartupMetrics"
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IAmazonClientFactory _amazonClientFactory = amazonClientFactory;
    private readonly IDbContextFactory<WsmContext> _contextFactory = contextFactory;
    private readonly ILoggingService _loggingService = loggingService;

    public async Task<BedrockSqlIntentResponse> QueryBedrockTextToSql(string prompt, string account, string region, string modelArn, string username)
    {
        var client = await _amazonClientFactory.CreateBedrockClient(account, region);

        var body = new JsonObject
        {
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = await SystemPrompt() },
                new JsonObject { ["role"] = "user", ["content"] = prompt }),
            ["max_completion_tokens"] = 2000,
            ["temperature"] = 0
        };

        try
        {
            var response = await client.InvokeModelAsync(new InvokeModelRequest
            {
                ModelId = modelArn,
                ContentType = "application/json",
                Accept = "application/json",
                Body = new MemoryStream(Encoding.UTF8.GetBytes(body.ToJsonString()))
            });

            using var reply = JsonDocument.Parse(Encoding.UTF8.GetString(response.Body.ToArray()));
            var result = ParseReply(reply.RootElement);
            result.Question = prompt;
            return result;
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog($"Bedrock text-to-SQL for {username} failed: {e.Message}", nameof(AmazonBedrockService), nameof(QueryBedrockTextToSql), LoggingSeverity.Error, e);
            throw;
        }
    }

    public async Task StoreDialogue(ChatBotDialogue dialogue)
    {
        try
        {
            await using var db = _contextFactory.CreateDbContext();
            db.ChatBotDialogues.Add(dialogue);
            await db.SaveChangesAsync();
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog($"Storing chat dialogue of {dialogue?.Username} failed: {e.Message}", nameof(AmazonBedrockService), nameof(StoreDialogue), LoggingSeverity.Error, e);
        }
    }

    /// <summary>
    /// Reads a chat-completions reply: the first choice's text and the usage counts. The text is
    /// read as the JSON object the prompt asks for when it holds one; otherwise it is the SQL or
    /// clarification text itself, and a "CLARIFY:" text makes the type Clarify.
    /// </summary>
    public static BedrockSqlIntentResponse ParseReply(JsonElement reply)
    {
        var text = string.Empty;
        if (reply.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0 &&
            choices[0].TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content) &&
            content.ValueKind == JsonValueKind.String)
        {
            text = content.GetString() ?? string.Empty;
        }

        // Reasoning models may wrap their thinking in <reasoning> tags before the answer.
        text = Regex.Replace(text, @"<reasoning>[\s\S]*?</reasoning>", string.Empty).Trim();

        BedrockSqlIntentResponse result = null;
        var json = Regex.Match(text, @"\{[\s\S]*\}");
        if (json.Success)
        {
            try
            {
                result = JsonSerializer.Deserialize<BedrockSqlIntentResponse>(json.Value, JsonOptions);
                if (result != null) result.ValidDto = true;
            }
            catch (JsonException)
            {
                result = null;
            }
        }

        result ??= new BedrockSqlIntentResponse
        {
            SQLString = text,
            QuestionType = text.StartsWith("CLARIFY:", StringComparison.OrdinalIgnoreCase) ? "Clarify" : "Sql",
            ClarifyQuestion = text.StartsWith("CLARIFY:", StringComparison.OrdinalIgnoreCase) ? text.Substring(8).Trim() : null
        };

        if (reply.TryGetProperty("usage", out var usage))
        {
            result.PromptTokens = Int(usage, "prompt_tokens");
            result.GenerationTokens = Int(usage, "completion_tokens");
            result.TotalTokens = usage.TryGetProperty("total_tokens", out _) ? Int(usage, "total_tokens") : result.PromptTokens + result.GenerationTokens;
        }

        return result;
    }

    private async Task<string> SystemPrompt()
    {
        await using var db = _contextFactory.CreateDbContext();
        var schema = new StringBuilder();
        foreach (var entity in db.Model.GetEntityTypes().Where(e => QueryTables.Contains(e.GetTableName(), StringComparer.OrdinalIgnoreCase)))
        {
            schema.Append(entity.GetTableName()).Append('(')
                .Append(string.Join(", ", entity.GetProperties().Select(p => $"{p.GetColumnName()} {Nullable.GetUnderlyingType(p.ClrType)?.Name ?? p.ClrType.Name}")))
                .AppendLine(")");
        }

        return "You turn questions about an organisation's virtual desktops (WorkSpaces) into one read-only SQL query.\n" +
               "Use only these tables and columns:\n" + schema +
               "Answer with one JSON object and nothing else: {\"QuestionType\": \"Sql\" | \"Computer\" | \"Clarify\", \"SQLString\": the SELECT query or null, " +
               "\"GivenName\", \"Surname\", \"Username\", \"ComputerName\", \"WorkSpaceId\": what the question names, or null, " +
               "\"ClarifyQuestion\": a question back to the user when the question cannot be answered as it stands, else null}.\n" +
               "QuestionType is Computer when the question is about one named computer. Never write anything but SELECT (or WITH … SELECT).";
    }

    private static int Int(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : 0;
}
