/*
 * Sends a question and a WorkSpace health summary to a Bedrock model and returns the model's text
 * reply. It finds the master account, builds a client for that account's default region, posts a
 * chat-style JSON body with a fixed system instruction, and reads the first choice's message text
 * from the reply.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Amazon.BedrockRuntime.Model;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;

namespace Services.WorkspaceHealth;

/// <summary>
/// Explains a workspace's health summary in words through Bedrock, from the master account's
/// default region, with the model the chat bot uses.
/// </summary>
public class BedrockAnomalyExplanationService(IDbContextFactory<WsmContext> contextFactory, IAmazonClientFactory amazonClientFactory)
    : IAnomalyExplanationService
{
    private const string ModelId = "openai.gpt-oss-120b-1:0";

    public async Task<string> ExplainAsync(string question, WorkspaceHealthSummary summary)
    {
        await using var db = await contextFactory.CreateDbContextAsync();
        // FirstAsync throws when no account has MasterAccount set; when several do, the first row
        // the database returns is used.
        var account = await db.AWSAccounts.FirstAsync(x => x.MasterAccount);
        var client = await amazonClientFactory.CreateBedrockClient(account.AccountId, account.DefaultRegion);

        // The summary is serialized as JSON below the question in a single user message.
        var body = new JsonObject
        {
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = "Explain in plain words whether this WorkSpace has a performance issue, from the metrics given." },
                new JsonObject { ["role"] = "user", ["content"] = $"{question}\n{JsonSerializer.Serialize(summary)}" })
        };
        var response = await client.InvokeModelAsync(new InvokeModelRequest
        {
            ModelId = ModelId,
            ContentType = "application/json",
            Accept = "application/json",
            Body = new MemoryStream(Encoding.UTF8.GetBytes(body.ToJsonString()))
        });

        // The reply is expected to hold a choices array whose first entry has message.content;
        // GetString returns null if that content is JSON null.
        using var reply = JsonDocument.Parse(Encoding.UTF8.GetString(response.Body.ToArray()));
        return reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
    }
}
