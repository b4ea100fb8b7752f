/*
 * Declares a Bedrock text-to-SQL query, scoped by account, region, model ARN and user, and chat
 * dialogue storage.
 */
using Models.AnomalyDetection;
using Models.Dto;

namespace Services.Interfaces;

public interface IAmazonBedrockService {
    Task<BedrockSqlIntentResponse> QueryBedrockTextToSql(
        string prompt, string account, string region, string modelArn, string username);
    Task StoreDialogue(ChatBotDialogue dialogue);
}
